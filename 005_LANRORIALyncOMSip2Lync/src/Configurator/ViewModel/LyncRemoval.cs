namespace LANRORIA.Lync.OMSip2Lync.Configurator.ViewModel
{
    /// <summary>
    /// Removal check: the same queries as the provisioning check; what is still provisioned is
    /// what is left to remove.
    /// </summary>
    public class LyncRemoval : LyncProv
    {
    }
}
