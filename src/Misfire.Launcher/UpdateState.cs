/*
 * The launcher's update status, from checking through ready, busy or failed.
 */
namespace MisfireLauncher
{
    internal enum UpdateState { Checking, NoBuild, NotInstalled, UpdateAvail, Ready, Busy, Failed }
}
