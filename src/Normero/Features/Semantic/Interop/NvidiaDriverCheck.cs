/*
 * Tells whether the NVIDIA driver is too old for the renderer. Check first asks the CUDA driver
 * library for its API version and falls back to the nvidia-smi driver string only when that gives
 * 0. Both readers catch their own failures and return 0 or null, so a missing library or tool
 * leaves IsOutdated false and Warning null.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Normero.Features.Semantic.Interop
{
	/// <summary>
	/// Reads the NVIDIA driver's CUDA API version (cuDriverGetVersion from the CUDA driver
	/// library) and the driver version string (nvidia-smi), and tells whether the driver is older
	/// than the floor the renderer needs: CUDA 11.8, driver 522.06.
	/// </summary>
	public static class NvidiaDriverCheck
	{
		/// <summary>
		/// Encoded as major * 1000 + minor * 10, so 11080 is 11.8.
		/// </summary>
		private const int MinCudaApiVersion = 11080;
		/// <summary>
		/// Version compares the minor part as a number, so "522.06" parses to 522.6 and passes,
		/// while "516.94" parses to 516.94 and is older.
		/// </summary>
		private static readonly Version MinDriverVersion = new Version(522, 6);

		private static readonly string[] CudaDriverLibraries = { "nvcuda.dll", "libcuda.so.1", "libcuda.so" };

		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		private delegate int CuDriverGetVersion(out int driverVersion);

		public class Result
		{
			/// <summary>
			/// CUDA API version as reported by the driver, e.g. 11080 for 11.8; 0 when unknown.
			/// </summary>
			public int CudaApiVersion { get; set; }
			/// <summary>
			/// Driver version string from nvidia-smi, e.g. "522.06"; null when unknown.
			/// </summary>
			public string? DriverVersion { get; set; }
			public bool IsOutdated { get; set; }
			public string? Warning { get; set; }
		}

		public static Result Check()
		{
			var result = new Result
			{
				CudaApiVersion = ReadCudaApiVersion(),
				DriverVersion = ReadDriverVersion()
			};

			// A known CUDA version decides on its own; the driver string is only compared when the
			// library read gave 0.
			if (result.CudaApiVersion > 0)
			{
				if (result.CudaApiVersion < MinCudaApiVersion)
				{
					result.IsOutdated = true;
					// Example: 11040 gives 11040 / 1000 = 11 and (11040 % 1000) / 10 = 4, so the
					// text reads "CUDA 11.4".
					result.Warning = $"The NVIDIA driver supports CUDA {result.CudaApiVersion / 1000}.{(result.CudaApiVersion % 1000) / 10}; CUDA 11.8 or newer is required. Please update the driver.";
				}
			}
			else if (TryParseDriverVersion(result.DriverVersion, out var driver) && driver < MinDriverVersion)
			{
				result.IsOutdated = true;
				result.Warning = $"NVIDIA driver {result.DriverVersion} is older than 522.06. Please update the driver.";
			}

			return result;
		}

		private static int ReadCudaApiVersion()
		{
			foreach (var name in CudaDriverLibraries)
			{
				// A library that fails to load is skipped and the next name is tried.
				if (!NativeLibrary.TryLoad(name, out var handle)) continue;
				try
				{
					// The finally block still frees the handle before the loop moves on.
					if (!NativeLibrary.TryGetExport(handle, "cuDriverGetVersion", out var fn)) continue;
					var getVersion = Marshal.GetDelegateForFunctionPointer<CuDriverGetVersion>(fn);
					// A nonzero status counts as unknown and ends the search.
					return getVersion(out int version) == 0 ? version : 0;
				}
				catch (Exception)
				{
					return 0;
				}
				finally
				{
					NativeLibrary.Free(handle);
				}
			}
			return 0;
		}

		private static string? ReadDriverVersion()
		{
			try
			{
				var startInfo = new ProcessStartInfo
				{
					FileName = "nvidia-smi",
					Arguments = "--query-gpu=driver_version --format=csv,noheader",
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					UseShellExecute = false,
					CreateNoWindow = true
				};

				using var process = Process.Start(startInfo);
				if (process == null) return null;

				var output = process.StandardOutput.ReadToEnd();
				// The output is read to the end before waiting. If the process has not exited
				// within 5 seconds, reading ExitCode throws, and the catch returns null.
				process.WaitForExit(5000);
				if (process.ExitCode != 0) return null;

				// nvidia-smi prints one line per GPU; only the first GPU's version is used.
				var firstLine = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
				return firstLine.Length > 0 ? firstLine[0] : null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		private static bool TryParseDriverVersion(string? text, out Version version)
		{
			version = new Version(0, 0);
			if (string.IsNullOrWhiteSpace(text)) return false;

			var parts = text.Split('.');
			// Only the first two dot-separated parts are read, so "522.06" gives major 522 and
			// minor 6.
			if (parts.Length < 2 ||
				!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int major) ||
				!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int minor))
				return false;

			version = new Version(major, minor);
			return true;
		}
	}
}
