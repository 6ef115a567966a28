/*
 * Keeps encrypting and decrypting stored secrets as raw bytes apart from reading a provider's key,
 * which may be null.
 */
namespace AIHub.Core.Settings;

/// <summary>秘密の暗号化・復号の抽象。</summary>
public interface ISecretCipher
{
    byte[] Protect(byte[] plain);
    byte[] Unprotect(byte[] encrypted);
}
