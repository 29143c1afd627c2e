namespace Restaurant.Devices
{
    // Драйвер принтера АТОЛ.
    public sealed partial class AtolDto10FiscalRegistrar : IFiscalRegistrar, INonFiscalPrinter
    {
        /// <summary>
        /// Options are stored as given; driverFactory may be null, so later driver creation must
        /// handle a missing factory.
        /// </summary>
        public AtolDto10FiscalRegistrar(AtolDto10Options options, System.Func<object> driverFactory = null)
        {
            dt = this.options = options;
            du = driverFactory;
        }

        /// <summary>
        /// Constant identifier for this device type.
        /// </summary>
        public string Kind => "atol-dto10";
    }

    /// <summary>Настройки драйвера ДТО 10: ProgID COM-сервера, порт ККТ («COM3»), путь к fptr10.dll и пароль кассира.</summary>
    public record AtolDto10Options(string ProgId, string? ComFile, string? LibraryPath, string? OperatorPassword, int TimeoutSeconds);
}
