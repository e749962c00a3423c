namespace Dravonor.App;

/// <summary>
/// The vault key wrapped by a key derived from the device PIN: salt, nonce, ciphertext and tag are
/// Base64 text, so the record keeps value equality and round-trips through JSON.
/// </summary>
internal sealed record PinProtectedKey(string Salt, int Iterations, string Nonce, string Ciphertext, string Tag);
