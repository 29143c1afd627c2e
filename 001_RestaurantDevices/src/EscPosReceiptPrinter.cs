/*
 * Sends rendered receipts to a printer and helps find one on the local network. PrintAsync reads
 * the current target through the resolve callback, renders the job with EscPos.Render and hands
 * the bytes to SendAsync, which chooses the channel by Transport: "windows" passes Host to
 * WindowsRawPrinter as the printer name, "usb" opens Host as a file path, and any other value
 * connects by TCP to Host and Port. Errors go to onError and become false instead of exceptions.
 * LocalSubnet returns a prefix ending in a dot, which DiscoverAsync completes with 1..254.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Restaurant.Devices;

/// <summary>
/// Печать ESC/POS на сетевой (Ethernet), USB или Windows-принтер.
/// </summary>
public sealed class EscPosReceiptPrinter : IReceiptPrinter
{
	readonly Func<PrinterTarget> resolve;
	readonly Action<string>? onError;

	public EscPosReceiptPrinter(Func<PrinterTarget> resolve, Action<string>? onError = null)
	{
		this.resolve = resolve;
		this.onError = onError;
	}

	public string Kind => "escpos";

	public async Task<bool> PrintAsync(PrintJob job, CancellationToken ct)
	{
		PrinterTarget target;
		try
		{
			// The target is resolved on each print, so a settings change applies to the next job
			// without rebuilding the printer.
			target = resolve();
		}
		catch (Exception ex)
		{
			onError?.Invoke("Не удалось прочитать настройки принтера: " + ex.Message);
			return false;
		}

		if (target == null)
		{
			onError?.Invoke("Принтер не настроен");
			return false;
		}

		var bytes = EscPos.Render(job.Title, job.Body, target.CodePage, target.Columns, target.ModelCode);
		try
		{
			await SendAsync(target, bytes, job.Title, ct);
			return true;
		}
		catch (Exception ex)
		{
			onError?.Invoke(ex.Message);
			return false;
		}
	}

	/// <summary>
	/// Подключение (таймаут 4 с) и запись.
	/// </summary>
	public static async Task SendAsync(PrinterTarget t, byte[] bytes, string documentName, CancellationToken ct)
	{
		if (t.Transport == "windows")
		{
			// The token only stops the task from starting; once WindowsRawPrinter.Write is
			// running, it is not cancelled.
			await Task.Run(() => WindowsRawPrinter.Write(t.Host, bytes, documentName), ct);
			return;
		}

		if (t.Transport == "usb")
		{
			await using var dev = new FileStream(t.Host, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
			await dev.WriteAsync(bytes, ct);
			await dev.FlushAsync(ct);
			return;
		}

		using var client = new TcpClient();
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
		// The 4-second limit covers connecting and writing together, and the caller's token can
		// still cancel sooner.
		timeout.CancelAfter(TimeSpan.FromSeconds(4));
		await client.ConnectAsync(t.Host, t.Port, timeout.Token);
		await using var stream = client.GetStream();
		await stream.WriteAsync(bytes, timeout.Token);
		await stream.FlushAsync(timeout.Token);
	}

	/// <summary>
	/// Сканирование подсети на принтер: 254 параллельных TCP-connect.
	/// </summary>
	public static async Task<List<string>> DiscoverAsync(string subnetPrefix, int port, CancellationToken ct)
	{
		var found = new List<string>();
		await Task.WhenAll(Enumerable.Range(1, 254).Select(async i =>
		{
			var ip = subnetPrefix + i;
			try
			{
				using var c = new TcpClient();
				using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
				cts.CancelAfter(TimeSpan.FromMilliseconds(1200));
				await c.ConnectAsync(ip, port, cts.Token);
				// Probes finish concurrently, so additions to the shared list are locked; hosts
				// that refuse or do not answer within 1.2 s are skipped silently.
				lock (found) found.Add(ip);
			}
			catch
			{
			}
		}));
		// Sorting by the last number rather than as text puts .2 before .10.
		found.Sort((a, b) =>
			int.Parse(a[(a.LastIndexOf('.') + 1)..]).CompareTo(int.Parse(b[(b.LastIndexOf('.') + 1)..])));
		return found;
	}

	/// <summary>Префикс IPv4-подсети активного не-loopback сетевого адаптера.</summary>
	public static string? LocalSubnet()
	{
		foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
		{
			if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
				continue;
			foreach (var address in nic.GetIPProperties().UnicastAddresses)
			{
				if (address.Address.AddressFamily != AddressFamily.InterNetwork)
					continue;
				var text = address.Address.ToString();
				// Link-local addresses are skipped, and the first remaining IPv4 address is cut
				// after its last dot.
				if (text.StartsWith("169.254"))
					continue;
				return text[..(text.LastIndexOf('.') + 1)];
			}
		}
		return null;
	}
}
