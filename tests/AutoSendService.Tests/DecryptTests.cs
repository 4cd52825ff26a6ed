/*
 * Checks ConnectDatabaseService.DecryptEd. The first test rebuilds the expected string by raising
 * each eight-digit block to a fixed power modulo a fixed number. The second expects a throw for a
 * length that is not a multiple of eight.
 */
using System;
using System.Numerics;
using SmsMain;
using Xunit;

namespace AutoSendService.Tests
{
    public class DecryptTests
    {
        [Fact]
        public void EachEightDigitBlockBecomesOneCharacter()
        {
            var blocks = new long[] { 12345678, 29982400, 7 };
            var expected = "";
            foreach (var block in blocks)
            {
                expected += (char)(long)BigInteger.ModPow(block, 8679665, 29982401);
            }

            // The input is the three blocks, each zero-padded to eight digits.
            Assert.Equal(expected, ConnectDatabaseService.DecryptEd("123456782998240000000007"));
        }

        [Fact]
        public void ValueWhoseLengthIsNotAMultipleOfEightThrows()
        {
            Assert.ThrowsAny<ArgumentException>(() => ConnectDatabaseService.DecryptEd("123456781234"));
        }
    }
}
