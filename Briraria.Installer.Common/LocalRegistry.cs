/*
 * Keeps the list of installed packages as a JSON array in a ".registry" file under the base
 * folder. A ".registry-lock" file next to it serves as a mutex between callers and processes. Each
 * public operation takes the lock, reads the whole list, changes it in memory, writes it all back,
 * and deletes the lock file in a finally block. Entries go through MakeRelativePaths with the base
 * folder on write and through MakeAbsolutePaths on read.
 */
using System.Diagnostics;
using System.Text;
using Briraria.Installer.Common.Abstraction;
using Briraria.Installer.Common.Helpers;

namespace Briraria.Installer.Common;

public class LocalRegistry : ILocalRegistry
{
	private readonly string _baseFolder;

	private string RegistryPath => Path.Combine(_baseFolder, ".registry");

	private string RegistryLockPath => Path.Combine(_baseFolder, ".registry-lock");

	public LocalRegistry(string baseFolder)
	{
		_baseFolder = baseFolder;
		Directory.CreateDirectory(baseFolder);
	}

	/// <summary>
	/// Loops until it wins the lock. It first waits for any existing lock file to disappear, then
	/// tries to create one. An IOException while the lock file exists means another caller won the
	/// race, so the loop waits again. Any other IOException propagates.
	/// </summary>
	private async Task LockRegistry()
	{
		while (true)
		{
			await WaitForLockRelease();

			// CreateNew takes the lock atomically: it fails when another caller took it since the wait.
			try
			{
				// The stream is disposed as soon as the method returns. The lock is the file's
				// existence on disk, not an open handle.
				await using var lockFile = new FileStream(RegistryLockPath, FileMode.CreateNew);
				return;
			}
			catch (IOException) when (File.Exists(RegistryLockPath))
			{
			}
		}
	}

	/// <summary>
	/// Deletes the lock file no matter who created it. Each caller pairs this with LockRegistry
	/// inside a finally block, so the lock is released even when reading or writing throws.
	/// </summary>
	private async Task UnlockRegistry()
	{
		var lockPath = RegistryLockPath;
		if (File.Exists(lockPath))
		{
			File.Delete(lockPath);
		}

		await Task.CompletedTask;
	}


	/// <summary>
	/// Polls every 100 ms. The 10-second limit counts from the start of this wait, so a lock file
	/// that is never deleted makes every registry call throw TimeoutException after about 10 s.
	/// </summary>
	private async Task WaitForLockRelease()
	{
		var lockFilename = RegistryLockPath;
		var sw           = Stopwatch.StartNew();
		var timeout      = TimeSpan.FromSeconds(10);
		while (File.Exists(lockFilename))
		{
			await Task.Delay(TimeSpan.FromMilliseconds(100));
			if (sw.Elapsed > timeout)
				throw new TimeoutException("Timeout waiting for registry lock release: '" + lockFilename + "'.");
		}
	}

	private async Task<List<InstalledPackage>> ReadRegistry()
	{
		try
		{
			var result = new List<InstalledPackage>();

			var filename = GetRegistryFilename();
			// A registry file that does not exist yet counts as an empty list, not as an error.
			if (!File.Exists(filename)) return new List<InstalledPackage>();

			var jsonText = await File.ReadAllTextAsync(filename, Encoding.UTF8);
			var entries  = Newtonsoft.Json.Linq.JArray.Parse(jsonText);
			// Array elements that are not JSON objects are skipped. A parse failure is wrapped in
			// the "Unable to read package registry." exception below.
			foreach (var entry in entries.OfType<Newtonsoft.Json.Linq.JObject>())
			{
				var ip = InstalledPackage.FromJObject(entry);
				ip.MakeAbsolutePaths(_baseFolder);
				result.Add(ip);
			}

			return result;
		}
		catch (Exception ex)
		{
			throw new Exception("Unable to read package registry.", ex);
		}
	}

	/// <summary>
	/// Does nothing when the old file is missing or the new registry already exists, so it never
	/// overwrites current data. It does not take the registry lock. Only name, version, path and
	/// installedBy are read from old entries. Entries with no name are dropped, and InstallDateTime
	/// is set to DateTime.MinValue.
	/// </summary>
	internal async Task Migrate(FileInfo oldFile)
	{
		if (!oldFile.Exists) return;

		var newFilename = GetRegistryFilename();
		if (File.Exists(newFilename)) return;

		using var sr = oldFile.OpenText();
		var text = await sr.ReadToEndAsync();

		var entries = Newtonsoft.Json.Linq.JArray.Parse(text);

		var migratedPackages = entries.OfType<Newtonsoft.Json.Linq.JObject>().Select(jo =>
		{
			var name = jo.Value<string>("name");
			if (string.IsNullOrEmpty(name)) return null;

			return new InstalledPackage(name, jo.Value<string>("version").ToSemVer())
			{
				InstallPath     = jo.Value<string>("path"),
				InstalledBy     = jo.Value<string>("installedBy"),
				InstallDateTime = DateTime.MinValue,
			};
		}).NotNull().ToList();

		await WriteRegistry(migratedPackages);
	}

	private async Task WriteRegistry(IEnumerable<InstalledPackage> packages)
	{
		var filename = GetRegistryFilename();
		
		// The serialize/deserialize round trip works on fresh copies. MakeRelativePaths therefore
		// changes only the stored copies, and the caller's objects keep their paths.
		var storedPackages = Newtonsoft.Json.Linq.JArray.FromObject(packages).ToObject<InstalledPackage[]>() ?? Array.Empty<InstalledPackage>();
		foreach(var ip in storedPackages)
			ip.MakeRelativePaths(_baseFolder);
		
		// Replaces the whole file with the new list.
		await File.WriteAllTextAsync(filename, Newtonsoft.Json.JsonConvert.SerializeObject(storedPackages), Encoding.UTF8);
	}

	private string GetRegistryFilename()
	{
		var folder = Path.GetDirectoryName(RegistryPath);
		// Recreates the base folder if it was deleted after construction.
		if (!Directory.Exists(folder) && !string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
		return RegistryPath;
	}

	/// <summary>
	/// Repeats until TryGetById finds nothing, so every duplicate with that id is removed, not just
	/// the first.
	/// </summary>
	private static void RemoveAllById(IList<InstalledPackage> items, string id)
	{
		while (true)
		{
			var p = items.TryGetById(id);
			if (p == null) break;
			items.Remove(p);
		}
	}

	public async Task UnregisterPackageAsync(string packageId)
	{
		await LockRegistry();
		try
		{
			var packages = await ReadRegistry();

			RemoveAllById(packages, packageId);

			await WriteRegistry(packages);
		}
		finally
		{
			await UnlockRegistry();
		}
	}

	public async Task RegisterPackageAsync(InstalledPackage package)
	{
		await LockRegistry();
		try
		{
			var packages = await ReadRegistry();

			// Removing the old entries before adding the new one makes registering act as a
			// replace. The package always ends up last in the list.
			RemoveAllById(packages, package.Id);

			packages.Add(package);

			await WriteRegistry(packages);
		}
		finally
		{
			await UnlockRegistry();
		}
	}

	public async Task<IList<InstalledPackage>> GetInstalledPackagesAsync()
	{
		// Reads also take the lock, so they never see a file that a writer has only half written.
		await LockRegistry();
		try
		{
			return await ReadRegistry();
		}
		finally
		{
			await UnlockRegistry();
		}
	}
	/// <summary>
	/// Compares each InstallPath with folder.FullName, ignoring case. Any failure, including a lock
	/// timeout or an unreadable registry, yields false.
	/// </summary>
	public async Task<bool> IsInstalled(DirectoryInfo folder)
	{
		try
		{
			var packages = await GetInstalledPackagesAsync();
			if (packages.Any(p => p.InstallPath?.Equals(folder.FullName, StringComparison.OrdinalIgnoreCase) ?? false))
			{
				return true;
			}
		}
		catch
		{ 
		}
		return false;
	}
}
