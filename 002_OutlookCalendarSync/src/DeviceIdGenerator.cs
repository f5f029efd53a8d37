using System;
using System.Security.Cryptography;
using System.Text;
using System.Management;

namespace OutlookCalendarSync
{
	/// <summary>
	/// Derives an identifier from WMI hardware serials; the same machine yields the same value on
	/// every call as long as those serials do not change.
	/// </summary>
	public static class DeviceIdGenerator
	{
		public static string GenerateDeviceId()
		{
			// Get CPU ProcessorId, BIOS Serial Number, and Motherboard Serial Number
			string cpuId = GetProcessorId();
			string biosSerial = GetBiosSerialNumber();
			string motherboardSerial = GetMotherboardSerialNumber();

			// Concatenate these values
			string rawData = $"{cpuId}-{biosSerial}-{motherboardSerial}";

			// Hash the concatenated value using SHA-256
			return ComputeSha256Hash(rawData);
		}

		private static string GetProcessorId()
		{
			// Get CPU's Unique Processor ID using WMI
			return GetWmiProperty("Win32_Processor", "ProcessorId");
		}

		private static string GetBiosSerialNumber()
		{
			// Get BIOS Serial Number using WMI
			return GetWmiProperty("Win32_BIOS", "SerialNumber");
		}

		private static string GetMotherboardSerialNumber()
		{
			// Get Motherboard Serial Number using WMI
			return GetWmiProperty("Win32_BaseBoard", "SerialNumber");
		}

		private static string GetWmiProperty(string wmiClass, string wmiProperty)
		{
			try
			{
				using (var searcher = new ManagementObjectSearcher($"SELECT {wmiProperty} FROM {wmiClass}"))
				{
					foreach (var mo in searcher.Get())
					{
						// Only the first instance is read, so on a multi-socket machine the ID
						// depends on which processor WMI lists first.
						return mo[wmiProperty]?.ToString();
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine($"Error querying WMI: {ex.Message}");
			}
			// Reached when the query throws or returns no instances.
			return string.Empty;
		}

		private static string ComputeSha256Hash(string rawData)
		{
			// Create SHA-256 Hash
			using (SHA256 sha256Hash = SHA256.Create())
			{
				byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));

				// Convert byte array to a string
				StringBuilder builder = new StringBuilder();
				for (int i = 0; i < bytes.Length; i++)
				{
					// Two lowercase hex digits per byte, so 32 bytes give a 64-character string.
					builder.Append(bytes[i].ToString("x2"));
				}
				return builder.ToString();
			}
		}
	}
}
