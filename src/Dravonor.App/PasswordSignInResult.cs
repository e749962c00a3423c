/*
 * Carries a credential together with a flag saying whether to save it in the vault.
 */
using Dravonor.Core;

namespace Dravonor.App;

internal sealed record PasswordSignInResult(Credential Credential, bool SaveInVault);
