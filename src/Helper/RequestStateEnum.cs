namespace DraroTec.Modules.Helper.CIM
{
    /// <summary>
    /// The state of a CIM request, as its result's RequestState reports it.
    /// </summary>
    public enum RequestStateEnum
    {
        Failed
    }
}
