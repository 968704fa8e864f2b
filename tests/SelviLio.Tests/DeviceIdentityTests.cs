/*
 * Checks that DeviceIdentity makes a device id once, stores it in the data folder's device_id
 * file, reads it back, and derives an eight-character short code from it. Get caches the id in the
 * private static _id. The tests reset that field by reflection to act like a fresh launch, and
 * leave it null so later tests read the file again.
 */
using System.Reflection;
using SelviLio.Services;
using Xunit;

namespace SelviLio.Tests;

public class DeviceIdentityTests
{
    static readonly FieldInfo Cached = typeof(DeviceIdentity).GetField("_id", BindingFlags.NonPublic | BindingFlags.Static)!;
    static readonly string IdFile = Path.Combine(TestData.AppDir, "device_id");

    [Fact]
    public void Get_is_made_once_and_read_back_from_the_data_folder()
    {
        Cached.SetValue(null, null);
        File.Delete(IdFile);
        var id = DeviceIdentity.Get();
        Assert.Matches("^[0-9a-f]{32}$", id);
        Assert.Equal(id, File.ReadAllText(IdFile));
        Cached.SetValue(null, null);   // as at the next launch
        Assert.Equal(id, DeviceIdentity.Get());
        // A whitespace-only file is not taken as an id, so Get makes a new one.
        File.WriteAllText(IdFile, " \n");
        Cached.SetValue(null, null);
        Assert.NotEqual(id, DeviceIdentity.Get());
        Cached.SetValue(null, null);
    }

    [Fact]
    public void ShortCode_is_eight_unambiguous_characters_derived_from_the_id()
    {
        // The stored text is trimmed: "device-1\n" reads back as "device-1".
        File.WriteAllText(IdFile, "device-1\n");
        Cached.SetValue(null, null);
        Assert.Equal("device-1", DeviceIdentity.Get());
        Assert.Equal("DAPKQT6N", DeviceIdentity.ShortCode());
        Assert.Equal(DeviceIdentity.ShortCode(), DeviceIdentity.ShortCode());
        for (int i = 0; i < 50; i++)
        {
            Cached.SetValue(null, Guid.NewGuid().ToString("N"));
            // The alphabet leaves out I, O, 0 and 1.
            Assert.Matches("^[A-HJ-NP-Z2-9]{8}$", DeviceIdentity.ShortCode());
        }
        Cached.SetValue(null, null);
    }
}
