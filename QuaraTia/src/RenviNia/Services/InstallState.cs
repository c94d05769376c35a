/*
 * Lists four install states: idle, downloading, done and failed.
 */
namespace RenviNia.Services
{
    internal enum InstallState { Idle, Downloading, Done, Failed }
}
