namespace Welletec.AU.DiagnosticNotificationPlugin
{
    /// <summary>
    /// Тип собранного отчета
    /// </summary>
    public enum DiagnosticCollectionType
    {
        MiniDump,
        SOLog
    }

    /// <summary>
    /// Куда уходит отчет: на сервер диагностики или на сервер экспресс-решений
    /// </summary>
    public enum DiagnosticServerType
    {
        DiagnosticServer,
        ExpressSolutionServer
    }
}
