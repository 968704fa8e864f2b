using System.Security.Cryptography;
using System.Text;

namespace SelviLio.Services;

/// <summary>
/// This device's identity for the account backend: a random id made on first use and kept in the
/// app's data folder, so it stays the same across launches and updates.
/// </summary>
public static class DeviceIdentity
{
    private static readonly string File =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelviLio", "device_id");
    private static string? _id;

    public static string Get()
    {
        if (_id != null) return _id;
        try
        {
            if (System.IO.File.Exists(File) && System.IO.File.ReadAllText(File).Trim() is { Length: > 0 } saved)
                return _id = saved;
        }
        catch { }
        _id = Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File)!);
            System.IO.File.WriteAllText(File, _id);
        }
        catch { /* the id still holds for this run */ }
        return _id;
    }

    // No 0/O or 1/I, so a code read off the screen is typed right.
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Eight characters derived from the device id, for when the server has given no code yet.
    /// </summary>
    public static string ShortCode()
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Get()));
        var sb = new StringBuilder(8);
        for (int i = 0; i < 8; i++) sb.Append(Alphabet[hash[i] % Alphabet.Length]);
        return sb.ToString();
    }
}
