/*
 * Lists three states, in order: Missing, Unsupported and Supported.
 */
namespace VELTAVIO.Services
{
    internal enum SampState { Missing, Unsupported, Supported }
}
