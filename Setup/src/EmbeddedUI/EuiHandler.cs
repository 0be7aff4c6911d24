namespace EmbeddedUI
{
    /// <summary>
    /// Встроенный интерфейс установки; здесь — только признак того, что ошибку его запуска уже показали.
    /// </summary>
    class EuiHandler
    {
        public bool InitializeErrorMessaged;
    }
}
