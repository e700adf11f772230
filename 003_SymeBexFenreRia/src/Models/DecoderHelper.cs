/*
 * Probes the hardware to decide which hardware video decoders can handle H.264 and H.265. Intel
 * QuickSync support comes from the processor name returned by the WMI Win32_Processor query,
 * parsed for the Core model and model number. Nvidia support comes from the Description of each
 * Win32_VideoController, matched in turn against a consumer GeForce pattern, a Titan check and a
 * professional Quadro/NVIDIA pattern. Every public check runs a fresh WMI query on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace SymeBex.FenreRia.Models;

public static partial class DecoderHelper
{
	/// <summary>
	/// Group 1 is an optional letter prefix followed by a space, 2 the rest, 3 its leading digits,
	/// 4 a trailing word: "GeForce GTX 1050 Ti" gives GTX, "1050 Ti", 1050 and Ti, while "GeForce
	/// MX550" gives no prefix and no digits, with MX550 in groups 2 and 4.
	/// </summary>
	private const string NvidiaConsumerCardsPattern = @"GeForce\s(?:([a-zA-Z]+)\s)?((\d+)?\s?(\w+)?)";
	/// <summary>
	/// Group 4 is the model after the brand and group 5 its digits: "Quadro K600" gives K600 and
	/// 600, and "NVIDIA RTX A4000" gives RTX A4000 and 4000.
	/// </summary>
	private const string NvidiaProfessionalCardsPattern = @"((Quadro)|(NVIDIA))\s([a-zA-Z]+\s?[a-zA-Z]?(\d+))";

	/// <summary>
	/// PreserveSig = false makes the runtime throw on a failing HRESULT, which is why these imports
	/// return void.
	/// </summary>
	[DllImport("mfplat.dll", EntryPoint = "MFStartup", PreserveSig = false)]
	public static extern void MFStartup(uint version);

	[DllImport("mfplat.dll", EntryPoint = "MFShutdown", PreserveSig = false)]
	public static extern void MFShutdown();

	[DllImport("mfapi.dll", EntryPoint = "MFCreateMediaType", PreserveSig = false)]
	public static extern void MFCreateMediaType(out IMFMediaType mediaType);

	[DllImport("mfapi.dll", EntryPoint = "MFCreateVideoDecoder", PreserveSig = false)]
	public static extern void MFCreateVideoDecoder(IMFMediaType mediaType, out IMFVideoDecoder decoder);

	/// <summary>
	/// The first processor whose name contains "Intel" decides the answer and others are skipped;
	/// any exception, including one from a missing name, gives false.
	/// </summary>
	public static bool IsQuickSyncSupported()
	{
		try
		{
			ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor");
			foreach (var obj in searcher.Get())
			{
				string cpuName = obj["Name"].ToString();

				if (cpuName.Contains("Intel"))
				{
					return IsIntelCpuWithQuickSync(cpuName);
				}

				if (cpuName.Contains("Xenon"))
				{
					return true;
				}
			}
		}
		catch (Exception)
		{
		}

		return false;
	}

	public static bool CanQuicksyncDecodeH264()
	{
		return IsQuickSyncSupported();
	}

	public static bool CanQuicksyncDecodeH265()
	{
		try
		{
			ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor");
			foreach (var obj in searcher.Get())
			{
				string cpuName = obj["Name"].ToString();

				if (cpuName.Contains("Intel"))
				{
					return IsIntelCpuWithQuickSyncHEVC(cpuName);
				}

				if (cpuName.Contains("Xenon"))
				{
					return true;
				}
			}
		}
		catch (Exception)
		{
		}

		return false;
	}

	public static bool CanNvidiaDecodeH264()
	{
		return GetGraphicsCards().Any(g => CanNvidiaDecodeH264(g));
	}

	public static bool CanNvidiaDecodeH265()
	{
		return GetGraphicsCards().Any(g => CanNvidiaDecodeH265(g));
	}

	/// <summary>
	/// A consumer match passes unless an exclusion applies: "GeForce 940MX" has no prefix and
	/// parses 940, which is inside 830 to 945, so it returns false, and "GeForce GTX 940MX" fails
	/// in the GTX branch because group 4 is MX.
	/// </summary>
	public static bool CanNvidiaDecodeH264(string gpu)
	{
		var consumerMatch = Regex.Match(gpu, NvidiaConsumerCardsPattern);
		if (consumerMatch.Success)
		{
			if (string.IsNullOrEmpty(consumerMatch.Groups[1].Value))
			{
				int.TryParse(consumerMatch.Groups[3].Value, out int versionNumber);

				if (versionNumber is >= 830 and <= 945)
				{
					return false;
				}

				if (consumerMatch.Groups[2].Value.StartsWith("MX"))
				{
					return consumerMatch.Groups[2].Value == "MX550";
				}
			}
			else
			{
				if (consumerMatch.Groups[1].Value == "GTX")
				{
					int.TryParse(consumerMatch.Groups[3].Value, out int versionNumber);
					if (versionNumber is >= 920 and <= 940)
					{
						if (consumerMatch.Groups[4].Value == "MX")
						{
							return false;
						}
					}
				}
				else if (consumerMatch.Groups[1].Value == "RTX")
				{
					if (consumerMatch.Groups[2].Value == "MX570" && gpu.Contains("MX570 A"))
					{
						return false;
					}
				}
			}

			return true;
		}

		if (gpu.Contains("GeForce") && gpu.Contains("Titan"))
		{
			return true;
		}

		var proMatch = Regex.Match(gpu, NvidiaProfessionalCardsPattern);

		// The only thing we have to check here is if the card is based on the obsolete and unsupported Kepler architecture
		return proMatch.Success && proMatch.Groups[5].Value != "500" && proMatch.Groups[5].Value != "520";
	}

	/// <summary>
	/// Consumer cards need a model number: 1000 and up pass, and 950 to 999 or exactly 750 pass
	/// unless the suffix is Ti, so "GTX 960" is true and "GTX 750 Ti" false; professional cards
	/// must first pass the H.264 check.
	/// </summary>
	private static bool CanNvidiaDecodeH265(string gpu)
	{
		var consumerMatch = Regex.Match(gpu, NvidiaConsumerCardsPattern);
		if (consumerMatch.Success)
		{
			if (string.IsNullOrEmpty(consumerMatch.Groups[3].Value))
			{
				if (string.IsNullOrEmpty(consumerMatch.Groups[2].Value))
				{
					return false;
				}

				return consumerMatch.Groups[2].Value == "MX550";
			}

			var versionNumber = int.Parse(consumerMatch.Groups[3].Value);

			if (versionNumber >= 1000)
			{
				return true;
			}

			if (versionNumber is >= 950 or 750)
			{
				return consumerMatch.Groups[4].Value != "Ti";
			}

			return false;
		}

		if (gpu.Contains("GeForce") && gpu.Contains("Titan"))
		{
			return true;
		}

		var proMatch = Regex.Match(gpu, NvidiaProfessionalCardsPattern);
		if (proMatch.Success)
		{
			if (!CanNvidiaDecodeH264(gpu) || proMatch.Groups[4].Value.StartsWith("K")
			                             || proMatch.Groups[4].Value.StartsWith("M"))
			{
				// not supported
				return false;
			}

			// Anything else should already be Turing, Ampere or newer
			return true;
		}

		return false;
	}

	/// <summary>
	/// Lazily yields each controller's Description; the query runs when enumeration starts, and Any
	/// stops it at the first match.
	/// </summary>
	private static IEnumerable<string> GetGraphicsCards()
	{
		ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController");
		foreach (ManagementObject currentObject in searcher.Get())
		{
			foreach (PropertyData o in currentObject.Properties)
			{
				if (o.Name == "Description")
				{
					yield return o.Value.ToString();
				}
			}
		}
	}

	private static bool IsIntelCpuWithQuickSync(string cpuName)
	{
		#region Regular expression

		// Group 1 is the number after "i" and group 2 the digits after the dash: "i7-8700K" gives
		// 7 and 8700, which passes both tests below.
		var pattern = "i(\\d+)-(\\d+)";

		#endregion

		var cpuDetailsMatch = Regex.Match(cpuName, pattern);
		if (!cpuDetailsMatch.Success)
		{
			return false;
		}

		// For "i"-branded SOCs, the first group is model (i3/5/7) and second is model number (which defines the generation location)
		if (int.Parse(cpuDetailsMatch.Groups[1].Value) >= 3)
		{
			// QuickSync support roughly started with Ivy Bridge, which is 3rd gen, and it doesn't support encoding/deencoding of H265
			if (int.Parse(cpuDetailsMatch.Groups[2].Value) >= 2)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// "i5-4590" fails because 4590 is below 6000 and does not start with 1, "i7-10700" passes on
	/// 10700, and "i5-1035G1" stops at the G and passes on its leading 1.
	/// </summary>
	private static bool IsIntelCpuWithQuickSyncHEVC(string cpuName)
	{
		#region Regular expression

		var pattern = "i(\\d+)-(\\d+)";

		#endregion

		var cpuDetailsMatch = Regex.Match(cpuName, pattern);
		if (!cpuDetailsMatch.Success)
		{
			return false;
		}

		// For "i"-branded SOCs, the first group is model (i3/5/7) and second is model number (which defines the generation location)
		// 6th gen onwards: 6xxx to 9xxx, five-digit 10xxx and up, and four-digit mobile 1xxx (i7-1165G7 is 11th gen)
		if ((int.Parse(cpuDetailsMatch.Groups[1].Value) >= 3 && (int.Parse(cpuDetailsMatch.Groups[2].Value) >= 6000 || cpuDetailsMatch.Groups[2].Value.StartsWith('1')))
		    || (int.Parse(cpuDetailsMatch.Groups[1].Value) >= 9 && int.Parse(cpuDetailsMatch.Groups[2].Value) >= 8000))
		{
			return true;
		}

		return false;
	}
}
