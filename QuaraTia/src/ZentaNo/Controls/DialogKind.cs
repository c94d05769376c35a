/*
 * Lists four dialog kinds: info, success, warning and error.
 */
namespace ZentaNo.Controls
{
    public enum DialogKind { Info, Success, Warning, Error }
}
