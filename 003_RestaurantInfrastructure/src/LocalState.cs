/*
 * Declares the local fiscal receipt record and a static Security helper for SHA-256 hex hashing,
 * PBKDF2 password hashing and checking, random hex tokens and six-digit enrollment codes.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
namespace Restaurant.Infrastructure;//LocalState
/// <summary>
/// The unique OrderId index allows at most one receipt per order; the Status and CreatedUnix index
/// matches lookups by status in creation order.
/// </summary>
[Index(nameof(OrderId), IsUnique=true)][Index(nameof(Status), nameof(CreatedUnix))]
public sealed class LocalFiscalReceipt
{
    public Guid Id { get; set; } public Guid OrderId { get; set; }
    public LocalOrder? Order { get; set; }
    public Guid TenantId { get; set; } public Guid BranchId { get; set; } public Guid? TerminalId { get; set; }
    public string Adapter { get; set; } = ""; public string Target { get; set; } = ""; public string RequestJson { get; set; } = "";
    public string Status { get; set; } = "Queued";
    public string? ResultJson { get; set; }
    public long CreatedUnix { get; set; }
    public long? AttemptedUnix { get; set; }
    public long? CompletedUnix { get; set; }
}
public static class Security
{
    public static readonly Guid TenantA=Guid.Parse("11111111-1111-1111-1111-111111111111"),TenantB=Guid.Parse("22222222-2222-2222-2222-222222222222");
    public static readonly Guid BranchA=Guid.Parse("aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaaa"),BranchB=Guid.Parse("bbbbbbbb-bbbb-bbbb-bbbb-bbbbbbbbbbbb");
    public static string Hash(string value){return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));}
    public static string Hash(byte[] value){return Convert.ToHexString(SHA256.HashData(value));}
    /// <summary>
    /// Returns "salt:hash", both Base64: a fresh 16-byte salt and a 32-byte PBKDF2-SHA256 result
    /// over 210000 iterations, so equal passwords give different strings.
    /// </summary>
    public static string Password(string value){byte[] s=RandomNumberGenerator.GetBytes(16);return Convert.ToBase64String(s)+":"+Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(value,s,210000,HashAlgorithmName.SHA256,32));}
    /// <summary>
    /// Expects the format Password writes, re-deriving with the stored salt and the same parameters
    /// before a fixed-time comparison.
    /// </summary>
    public static bool Verify(string value,string stored){string[]p=stored.Split(':');return CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(p[1]),Rfc2898DeriveBytes.Pbkdf2(value,Convert.FromBase64String(p[0]),210000,HashAlgorithmName.SHA256,32));}
    public static string Token(){return Convert.ToHexString(RandomNumberGenerator.GetBytes(32));}
    /// <summary>
    /// The upper bound is exclusive, so codes range from 100000 to 999999.
    /// </summary>
    public static string EnrollmentCode(){return RandomNumberGenerator.GetInt32(100000,1000000).ToString("D6");}
}
