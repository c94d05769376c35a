/*
 * Lists four dialog kinds: info, success, warning and error.
 */
namespace QuaraTia.Hub.Controls
{
    public enum DialogKind { Info, Success, Warning, Error }
}
