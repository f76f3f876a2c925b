/*
 * Contract for a procedure dialog part that exposes its key text, a validity flag and the text of
 * any validation error.
 */
namespace LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.ProcedureDialog
{
    public interface IProcedureComponent
    {
        string KeyText { get; }
        bool IsValid { get; }
        string ValidationErrorText { get; }
    }
}
