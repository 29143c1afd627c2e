namespace Restaurant.Devices
{
    // Драйвер принтера АТОЛ.
    public sealed partial class AtolDto10FiscalRegistrar : IFiscalRegistrar, INonFiscalPrinter
    {
        private AtolDto10Options _options;
        private System.Func<object> _driverFactory;

        /// <summary>
        /// Options are stored as given; driverFactory may be null, so later driver creation must
        /// handle a missing factory.
        /// </summary>
        public AtolDto10FiscalRegistrar(AtolDto10Options options, System.Func<object> driverFactory = null)
        {
            _options = options;
            _driverFactory = driverFactory;
        }

        /// <summary>
        /// Constant identifier for this device type.
        /// </summary>
        public string Kind => "atol-dto10";
    }
}
