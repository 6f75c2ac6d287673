/*
 * Two contracts: one opens an address and evaluates scripts, the other clicks at coordinates.
 */
namespace PrinterSetup
{
    internal interface IKyoceraBrowser { void Open(string address); string Evaluate(string script); }
    internal interface IKyoceraPointer { void Click(string coordinates); }
}
