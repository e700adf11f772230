/*
 * Lazily created singleton that lists capture device names, read from validdevices.txt in the
 * working directory when that file exists and is not empty, else taken from the built-in defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SymeBex.FenreRia.Services;

public class ValidInputService
{
	private static readonly Lazy<ValidInputService> instance = new(() => new ValidInputService());

	private ValidInputService()
	{
		if (!File.Exists("validdevices.txt"))
		{
			return;
		}

		// Only trailing whitespace is trimmed, and blank lines are kept.
		var lines = File.ReadAllLines("validdevices.txt").Select(d => d.TrimEnd());
		if (!lines.Any())
		{
			return;
		}

		ValidCaptureDevices = lines;
	}

	public static ValidInputService Instance => instance.Value;

	public IEnumerable<string> ValidCaptureDevices { get; private set; } = new[]
	{
		"decklink",
		"intensity",
		"osprey",
		"vidbox",
		"usb",
		"pro capture"
	};
}
