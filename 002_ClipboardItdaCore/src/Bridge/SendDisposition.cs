/*
 * The result a send reports to its caller, one of two values.
 */
namespace ClipboardItda.Core.Bridge;

public enum SendDisposition
{
    Written,
    DeferredLocked,
}
