/*
 * Unit tests, needing no database, for the authcode pair in uc_discuz, for AES with keys from
 * GetMD5Key, for NoSortHashTable ordering and for the TypeParse fallbacks.
 */
using System;
using System.Linq;
using LorvoRia.API;
using LorvoRia.API.Common;
using Xunit;

public class RulesTests
{
    [Fact]
    public void AuthcodeRoundTripsAndRejectsTamperedOrExpiredCodes()
    {
        string code = uc_discuz.DiscuzAuthcodeEncode("action=test&time=1", "uckey");
        Assert.Equal("action=test&time=1", uc_discuz.DiscuzAuthcodeDecode(code, "uckey"));
        // Decoding with another key yields an empty string rather than an exception.
        Assert.Equal("", uc_discuz.DiscuzAuthcodeDecode(code, "otherkey"));
        // Replaces the middle character with one that surely differs ("A", or "B" if it already is
        // "A"); for a 40-character code that is index 20, and the altered code must decode to
        // empty.
        char middle = code[code.Length / 2];
        Assert.Equal("", uc_discuz.DiscuzAuthcodeDecode(code.Substring(0, code.Length / 2) + (middle == 'A' ? 'B' : 'A') + code.Substring(code.Length / 2 + 1), "uckey"));
        // The third argument is a Unix-seconds time ten seconds in the past, so the code has
        // already expired when it is decoded.
        string expired = uc_discuz.DiscuzAuthcodeEncode("x", "uckey", DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 10);
        Assert.Equal("", uc_discuz.DiscuzAuthcodeDecode(expired, "uckey"));
        Assert.Equal("", uc_discuz.DiscuzAuthcodeDecode(null, "uckey"));
    }

    [Fact]
    public void AesRoundTripsOnlyWithTheSameKey()
    {
        string key = AES.GetMD5Key("appkey1");
        // The non-ASCII text checks that the round trip keeps multibyte characters.
        string cipher = AES.Encrypt("action=checklogin&username=张三", key);
        Assert.Equal("action=checklogin&username=张三", AES.Decrypt(cipher, key));
        string other = null;
        // A wrong key may throw on padding or yield other text; either way the plaintext must not
        // come back.
        try { other = AES.Decrypt(cipher, AES.GetMD5Key("appkey2")); } catch (System.Security.Cryptography.CryptographicException) { }
        Assert.NotEqual("action=checklogin&username=张三", other);
    }

    [Fact]
    public void NoSortHashTableKeepsInsertionOrderThroughRemoveAndIndexer()
    {
        NoSortHashTable table = new NoSortHashTable();
        table.Add("c", 1);
        table.Add("a", 2);
        table.Add("b", 3);
        table.Remove("a");
        // Setting a new key through the indexer appends it, while setting the existing "c" keeps
        // its first place; with "a" removed this gives c, b, d.
        table["d"] = 4;
        table["c"] = 5;
        Assert.Equal(new object[] { "c", "b", "d" }, table.Keys.Cast<object>().ToArray());
    }

    [Fact]
    public void TypeParseGivesTheDefaultForBadInput()
    {
        Assert.Equal(12, TypeParse.ToInt("12"));
        Assert.Equal(0, TypeParse.ToInt("abc"));
        Assert.Equal(0, TypeParse.ToInt(DBNull.Value));
        Assert.True(TypeParse.ToBool("1"));
        // "1" counts as true, but the word "true" gives false.
        Assert.False(TypeParse.ToBool("true"));
        Assert.Equal(DateTime.MinValue, TypeParse.ToDateTime("not a date"));
        // DBNull maps to null, not to an empty string.
        Assert.Null(TypeParse.ToString(DBNull.Value));
        Assert.Equal("5", TypeParse.ToString(5));
    }
}
