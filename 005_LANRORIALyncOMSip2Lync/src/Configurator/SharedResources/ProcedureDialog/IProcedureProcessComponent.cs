/*
 * Extends the procedure component contract with start and cancel operations, plus a list of
 * parameterless callbacks for procedure completion.
 */
using System.Collections.Generic;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources.ProcedureDialog
{
    public delegate void ProcedureCompleteDelegate();

    public interface IProcedureProcessComponent : IProcedureComponent
    {
        List<ProcedureCompleteDelegate> ProcedureCompleteDelegates { get; }

        void startProcedure();
        bool cancelProcedure();
    }
}
