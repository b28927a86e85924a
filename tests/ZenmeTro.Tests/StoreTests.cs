/*
 * Tests the secure settings store and the pipe framing helpers through their public methods only.
 * Most tests build a saved state with a password, save it into a per-instance temp folder, and
 * then read or corrupt the written file. Each then checks that loading either gives back the same
 * state or throws the expected exception. The framing test works on in-memory streams only.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZenmeTro.Core;
using Xunit;

namespace ZenmeTro.Tests;

public sealed class StoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own random
    /// directory. Dispose deletes it recursively so saved files never carry over between tests.
    /// </summary>
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Builds a state from the engine test config and a new identity. The password is set through
    /// SetPassword so the store fills in its own credential fields.
    /// </summary>
    private static SavedState State()
    {
        var state = new SavedState { Config = EngineTests.Config(), Identity = InstallationIdentity.Create() };
        SecureStore.SetPassword(state, "app-password");
        return state;
    }

    [Fact]
    public void SettingsAreEncryptedAndLoadBackEqual()
    {
        var store = new SecureStore(folder);
        var state = State();
        store.Save(state);
        // The bytes are decoded as UTF-8 only to search them for plaintext, since either
        // configured value showing up would mean the file was not encrypted.
        string written = Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(folder, "settings.dat")));
        Assert.DoesNotContain("ddns-secret", written);
        Assert.DoesNotContain("home.dynhost.example", written);
        // Comparing the serialized JSON checks every serialized property without relying on any
        // equality defined on SavedState.
        Assert.Equal(Product.Json().Serialize(state), Product.Json().Serialize(store.Load()));
    }

    [Theory]
    [InlineData("Salt", 31), InlineData("PasswordHash", 33), InlineData("Iterations", 209999), InlineData("Iterations", 2000001)]
    public void LoadRefusesStoredCredentialsOutOfShape(string property, int value)
    {
        var state = State();
        var field = typeof(SavedState).GetProperty(property);
        // Iterations takes the int directly. Salt and hash are Base64 strings, so the value
        // becomes that many zero bytes, for example 31 gives a 31-byte zero array. Save has to
        // accept the bad value, because the rejection is expected only from Load.
        field.SetValue(state, property == "Iterations" ? value : Convert.ToBase64String(new byte[value]));
        var store = new SecureStore(folder);
        store.Save(state);
        Assert.Throws<InvalidDataException>(() => store.Load());
    }

    [Fact]
    public void LoadRefusesATamperedFile()
    {
        var store = new SecureStore(folder);
        store.Save(State());
        string file = Path.Combine(folder, "settings.dat");
        var bytes = File.ReadAllBytes(file);
        // XOR with 0x40 flips one bit of the middle byte and keeps the length unchanged. The test
        // expects a CryptographicException, so the change must be caught during decryption rather
        // than reported as bad data.
        bytes[bytes.Length / 2] ^= 0x40;
        File.WriteAllBytes(file, bytes);
        Assert.Throws<CryptographicException>(() => store.Load());
    }

    [Fact]
    public void ApplicationPasswordsKeepTheirLengthRules()
    {
        var state = State();
        // An empty password, a 4-character one and a 129-character one are all refused, and the
        // next Verify shows the earlier password is still in place.
        Assert.Throws<ArgumentException>(() => SecureStore.SetPassword(state, "abcd"));
        Assert.Throws<ArgumentException>(() => SecureStore.SetPassword(state, new string('p', 129)));
        Assert.Throws<ArgumentException>(() => SecureStore.SetPassword(state, ""));
        Assert.True(SecureStore.Verify(state, "app-password"));
        // Passing true disables the application password, after which an empty password is
        // accepted and verifies.
        SecureStore.SetPassword(state, "", true);
        Assert.True(state.ApplicationPasswordDisabled && SecureStore.Verify(state, ""));
    }

    [Fact]
    public async Task PipeFramesRoundTripAndRefuseBadLengthsBeforeReading()
    {
        var stream = new MemoryStream();
        await PipeFrames.WriteAsync(stream, "{\"Operation\":\"status\"}", CancellationToken.None);
        stream.Position = 0;
        Assert.Equal("{\"Operation\":\"status\"}", await PipeFrames.ReadAsync(stream, CancellationToken.None));
        // Each stream holds only the raw bytes of the length and no body, so the
        // InvalidDataException has to come from checking the length before any body is read.
        foreach (int length in new[] { 1, 16385 })
            await Assert.ThrowsAsync<InvalidDataException>(() => PipeFrames.ReadAsync(new MemoryStream(BitConverter.GetBytes(length)), CancellationToken.None));
    }
}
