/*
 * Gives the process a stable machine identifier, computed on the first call and returned from
 * `_cached` afterwards. The first call hashes a string built from the machine name, OS version and
 * user name, and formats it as "MID-" plus 28 URL-safe characters. If the builder returns empty or
 * throws, it falls back to a random "FALLBACK-" id and logs an error, so that id differs in every
 * process.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using DeviceId;

namespace DORSAREN.Network;

public static class MachineCodeService
{
    private static string? _cached;

    public static string GetMachineId()
    {
        // A cached value, whether real or fallback, is returned without rebuilding.
        if (_cached != null)
            return _cached;

        try
        {
            string rawId = new DeviceIdBuilder()
                .AddMachineName()
                .AddOsVersion()
                .AddUserName()
                .ToString();

            if (string.IsNullOrEmpty(rawId))
            {
                _cached = FallbackMachineId("DeviceId 返空字符串");
            }
            else
            {
                using var sha256 = SHA256.Create();
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawId)); // 32字节
                // The 32-byte hash gives 44 Base64 characters ending in one '='. Trimming leaves
                // 43, and Substring keeps 28, so the result is 4 + 28 = 32 characters using '-'
                // and '_' in place of '+' and '/'.
                _cached = "MID-" + Convert.ToBase64String(hash).TrimEnd('=')
                    .Replace('+', '-')
                    .Replace('/', '_')
                    .Substring(0, 28);                                       // 总共32字符

                GameLog.D($"[MachineCodeService] DeviceId 读取成功 · machine_id={_cached}");
            }
        }
        catch (Exception e)
        {
            _cached = FallbackMachineId($"DeviceId 异常: {e.GetType().Name}");
        }

        return _cached!;
    }

    private static string FallbackMachineId(string reason)
    {
        // The "N" Guid format has 32 hex digits, so the id is "FALLBACK-" plus 16 uppercase hex
        // characters, 25 characters in all.
        var id = "FALLBACK-" + System.Guid.NewGuid().ToString("N").Substring(0, 16).ToUpper();
        GameLog.E($"[MachineCodeService] DeviceId 失败 · 兜底机器码={id} · 原因={reason}");
        return id;
    }
}
