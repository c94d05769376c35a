/*
 * Defines four dialog kinds, from plain information up to error.
 */
using System.Windows;
using System.Windows.Controls;

namespace VELTAVIO.Controls
{
    public enum DialogKind { Info, Success, Warning, Error }
}
