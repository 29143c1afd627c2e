/*
 * Prints a sale or return receipt through a dynamically bound driver in a fixed order: it logs in
 * the cashier, sets the receipt type and tax system, opens the receipt and prints an order header.
 * It then registers each line, records the cashless payment before the cash payment, and closes
 * the receipt.
 */
using System.Globalization;

namespace Restaurant.Devices;

public sealed partial class AtolDto10FiscalRegistrar : IFiscalRegistrar, INonFiscalPrinter
{
    private void Register(dynamic driver, FiscalRequest request)
    {
        Login(driver, request.CashierName, request.CashierInn);
        Set(driver, "LIBFPTR_PARAM_RECEIPT_TYPE", Constant(driver, request.Operation == FiscalOperation.Sale ? "LIBFPTR_RT_SELL" : "LIBFPTR_RT_SELL_RETURN"));
        // Any tax system not matched by the earlier arms falls through to the patent constant.
        driver.setParam(1055, Constant(driver, request.TaxSystem switch
        {
            TaxSystem.Osn => "LIBFPTR_TT_OSN",
            TaxSystem.UsnIncome => "LIBFPTR_TT_USN_INCOME",
            TaxSystem.UsnIncomeMinusExpense => "LIBFPTR_TT_USN_INCOME_OUTCOME",
            TaxSystem.Esn => "LIBFPTR_TT_ESN",
            _ => "LIBFPTR_TT_PATENT"
        }));
        Set(driver, "LIBFPTR_PARAM_RECEIPT_ELECTRONICALLY", false);
        if (!string.IsNullOrWhiteSpace(request.CustomerContact))
            driver.setParam(1008, request.CustomerContact);
        Call(driver, "openReceipt");
        // The header uses the first eight characters of the id's string form, and a shorter string
        // would make the range throw.
        Set(driver, "LIBFPTR_PARAM_TEXT", $"Заказ {request.ReceiptId.ToString()[..8]}");
        Call(driver, "printText");
        foreach (var item in request.Lines)
        {
            Set(driver, "LIBFPTR_PARAM_COMMODITY_NAME", item.Name);
            // Amounts are held in minor units and divided by 100, so 12550 becomes 125.5.
            Set(driver, "LIBFPTR_PARAM_PRICE", item.PriceMinor / 100d);
            Set(driver, "LIBFPTR_PARAM_QUANTITY", Convert.ToDouble(item.Quantity, CultureInfo.InvariantCulture));
            Set(driver, "LIBFPTR_PARAM_POSITION_SUM", item.SumMinor / 100d);
            Set(driver, "LIBFPTR_PARAM_TAX_TYPE", Tax(driver, item.Vat));
            driver.setParam(1214, 4);
            driver.setParam(1212, 1);
            // Only the exact unit string "кг" selects kilograms, and any other unit prints as
            // pieces.
            Set(driver, "LIBFPTR_PARAM_MEASUREMENT_UNIT", Constant(driver, item.MeasurementUnit == "кг" ? "LIBFPTR_IU_KILOGRAM" : "LIBFPTR_IU_PIECE"));
            Call(driver, "registration");
        }
        Pay(driver, "LIBFPTR_PT_ELECTRONICALLY", request.Payment.CashlessMinor);
        Pay(driver, "LIBFPTR_PT_CASH", request.Payment.CashMinor);
        Call(driver, "closeReceipt");
        CheckClosed(driver);
    }
}
