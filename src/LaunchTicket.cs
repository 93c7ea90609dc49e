/*
 * Builds and checks a ticket of 34 characters in the form "tttttttt.nnnnnnnn.mmmmmmmmmmmmmmmm": a
 * Unix timestamp and a random nonce as 8 hex digits each, plus a 64-bit value mixed from both by
 * ComputeMac. ApplyToStartInfo puts a fresh ticket into the child process environment under
 * EnvVarName. Verify accepts a ticket only inside the time window and only when the recomputed
 * value matches.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;

namespace IxdeVio
{
    public static class LaunchTicket
    {
        public const string EnvVarName = "MIDEVAN_LAUNCH_TICKET";
        /// <summary>
        /// Only a default; Verify takes the limit as a parameter.
        /// </summary>
        public const int DefaultMaxSkewSeconds = 180;
        private static readonly DateTime Epoch1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private static uint RotL32(uint v, int bits)
        {
            // The calls below use shifts of 7, 8, 12 and 16.
            return (v << bits) | (v >> (32 - bits));
        }

        public static ulong ComputeMac(uint ts, uint nonce)
        {
            // All additions wrap around modulo 2^32.
            unchecked
            {
                uint a = ts ^ 0x5737334Bu;
                uint b = nonce ^ 0x9E3779B9;
                // Addition binds tighter than XOR, so this is (ts + nonce) XOR the constant.
                uint c = ts + nonce ^ 0x85EBCA6B;
                uint d = (ts ^ (nonce + 0xC2B2AE35)) + 0x27D4EB2F;
                for (int r = 0; r < 8; r++)
                {
                    a = a + b;
                    d = RotL32(d ^ a, 16);
                    c = c + d;
                    b = RotL32(b ^ c, 12);
                    a = a + b + 0x9E3779B9;
                    d = RotL32(d ^ a, 8);
                    c = c + d;
                    b = RotL32(b ^ c, 7);
                }
                uint lo = a ^ c;
                uint hi = b ^ d;
                // a^c fills the high 32 bits and b^d the low 32 bits.
                return ((ulong)lo << 32) | hi;
            }
        }

        public static uint NextNonce()
        {
            byte[] buf = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(buf);
            uint n = BitConverter.ToUInt32(buf, 0);
            // A zero draw is replaced by a fixed value, so the nonce is never 0.
            return n == 0 ? 0x13572468u : n;
        }

        public static string Build(DateTime utcNow)
        {
            // Times before 1970 clamp to 0.
            uint ts = (uint)Math.Max(0, (long)(utcNow - Epoch1970).TotalSeconds);
            return BuildWithValues(ts, NextNonce());
        }

        public static string BuildWithValues(uint ts, uint nonce)
        {
            ulong mac = ComputeMac(ts, nonce);
            // "x8" and "x16" pad with leading zeros, so ts 0x1A prints as "0000001a" and the total
            // is always 8+1+8+1+16 characters.
            return ts.ToString("x8", CultureInfo.InvariantCulture)
                   + "." + nonce.ToString("x8", CultureInfo.InvariantCulture)
                   + "." + mac.ToString("x16", CultureInfo.InvariantCulture);
        }

        public static bool Verify(string ticket, DateTime utcNow, int maxSkewSeconds)
        {
            if (string.IsNullOrEmpty(ticket) || ticket.Length != 34)
                return false;
            // The dots must sit right after each fixed-width hex field.
            if (ticket[8] != '.' || ticket[17] != '.')
                return false;
            uint ts, nonce;
            if (!uint.TryParse(ticket.Substring(0, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ts))
                return false;
            if (!uint.TryParse(ticket.Substring(9, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out nonce))
                return false;
            ulong mac;
            if (!ulong.TryParse(ticket.Substring(18, 16), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out mac))
                return false;
            long now = (long)(utcNow - Epoch1970).TotalSeconds;
            long skew = now - ts;
            // Accepts tickets up to 30 seconds in the future or up to maxSkewSeconds old: with
            // now=1000, ts=1100 gives skew -100 and is rejected, while ts=900 with a limit of 180
            // passes.
            if (skew < -30 || skew > maxSkewSeconds)
                return false;
            return mac == ComputeMac(ts, nonce);
        }

        public static void ApplyToStartInfo(ProcessStartInfo psi, DateTime utcNow)
        {
            if (psi == null)
                return;
            // EnvironmentVariables only take effect when UseShellExecute is false.
            psi.UseShellExecute = false;
            psi.EnvironmentVariables[EnvVarName] = Build(utcNow);
        }
    }
}
