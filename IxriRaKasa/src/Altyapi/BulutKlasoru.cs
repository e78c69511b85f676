/*
 * Looks for locally synced cloud-storage folders in known places and returns each one found with a
 * display label. Google Drive is sought under each ready drive's root under several localized
 * folder names and under the user profile, OneDrive through its environment variables, and Dropbox
 * and Yandex Disk under the profile. Results keep that search order.
 */
namespace IxriRa.Kasa.Altyapi;

public static class BulutKlasoru
{
	public sealed record Bulunan(string Ad, string Yol)
	{
		public override string ToString() => Ad + "  —  " + Yol;
	}

	public static List<Bulunan> Bul()
	{
		List<Bulunan> bulunan = new List<Bulunan>();
		string ev = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		foreach (DriveInfo surucu in DriveInfo.GetDrives().Where((DriveInfo d) => d.IsReady))
		{
			string[] driveAdlari = new string[5] { "My Drive", "Drive'ım", "Drive’ım", "Il mio Drive", "Meine Ablage" };
			foreach (string ad in driveAdlari)
			{
				string aday = Path.Combine(surucu.RootDirectory.FullName, ad);
				if (Directory.Exists(aday))
				{
					bulunan.Add(new Bulunan("Google Drive", aday));
				}
			}
		}
		string[] driveKlasorleri = new string[2]
		{
			Path.Combine(ev, "Google Drive"),
			Path.Combine(ev, "Google Drive", "My Drive")
		};
		foreach (string yol in driveKlasorleri)
		{
			// The profile paths are added only if not already found; this check compares paths
			// exactly, while the OneDrive check ignores case.
			if (Directory.Exists(yol) && bulunan.All((Bulunan x) => x.Yol != yol))
			{
				bulunan.Add(new Bulunan("Google Drive", yol));
			}
		}
		string[] oneDriveDegiskenleri = new string[3] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" };
		for (int i = 0; i < oneDriveDegiskenleri.Length; i++)
		{
			string yol = Environment.GetEnvironmentVariable(oneDriveDegiskenleri[i]);
			if (!string.IsNullOrEmpty(yol) && Directory.Exists(yol) && bulunan.All((Bulunan x) => !string.Equals(x.Yol, yol, StringComparison.OrdinalIgnoreCase)))
			{
				bulunan.Add(new Bulunan("OneDrive", yol));
			}
		}
		string[] digerKlasorler = new string[2]
		{
			Path.Combine(ev, "Dropbox"),
			Path.Combine(ev, "Yandex.Disk")
		};
		foreach (string yol in digerKlasorler)
		{
			if (Directory.Exists(yol))
			{
				// The label is picked from the folder name, so the Yandex.Disk path is shown as
				// "Yandex Disk".
				bulunan.Add(new Bulunan((Path.GetFileName(yol) == "Dropbox") ? "Dropbox" : "Yandex Disk", yol));
			}
		}
		return bulunan;
	}
}
