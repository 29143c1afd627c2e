/*
 * Sends payment and operator-login commands to a dynamically typed fiscal driver, setting
 * parameters first and then invoking the driver command that uses them.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Restaurant.Devices;

public sealed partial class AtolDto10FiscalRegistrar : IFiscalRegistrar, INonFiscalPrinter
{
	private AtolDto10Options options;

	private void Pay(dynamic driver, string paymentConstant, long amountMinor)
	{
		// A zero or negative amount registers nothing, so callers can pass every tender without
		// filtering.
		if (amountMinor <= 0)
		{
			return;
		}

		Set(driver, "LIBFPTR_PARAM_PAYMENT_TYPE", Constant(driver, paymentConstant));
		// Minor units become a decimal amount, e.g. 12345 becomes 123.45.
		Set(driver, "LIBFPTR_PARAM_PAYMENT_SUM", amountMinor / 100.0);
		Call(driver, "payment");
	}

	private void Login(dynamic driver, string cashier, string? inn = null)
	{
		if (!string.IsNullOrWhiteSpace(cashier))
		{
			driver.setParam(1021, cashier);
		}

		if (!string.IsNullOrWhiteSpace(inn))
		{
			driver.setParam(1203, inn);
		}

		if (!string.IsNullOrWhiteSpace(options.OperatorPassword))
		{
			Set(driver, "LIBFPTR_PARAM_OPERATOR_PASSWORD", options.OperatorPassword);
		}

		// Runs even when no cashier, tax number or password was set.
		Call(driver, "operatorLogin");
	}
}
