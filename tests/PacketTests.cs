/*
 * Runs the packet library's self-test program through StandInFixture, then checks one chat packet
 * end to end: its length field, its VNI-encoded text and its parse back to the same fields.
 */
using Nd.Packets;
using Xunit;

namespace Nd.Tests;

public class PacketTests
{
    [Fact]
    public void SelfTestProgram_PassesEveryPacket()
    {
        var (code, output) = StandInFixture.Run("NdPackets.dll");
        Assert.Contains("== 35 passed, 0 failed ==", output);
        Assert.Equal(0, code);
    }

    [Fact]
    public void ZoneChatNormal_CarriesVietnameseTextThroughVni()
    {
        var say = "Đánh đi, đồ yếu ớt!";
        var bytes = new MsgZoneChatNormal { Name = "bot2", Mode = 1, Say = say }.ToBytes();
        // The length field read from the packet must equal its full byte count.
        Assert.Equal(bytes.Length, Wire.PeekLength(bytes));
        Assert.Equal(0xD0, bytes[MsgZoneChatNormal.FixedPrefix]);     // Đ is one VNI byte
        var back = MsgZoneChatNormal.Parse(bytes);
        Assert.Equal((say, "bot2", (sbyte)1), (back.Say, back.Name, back.Mode));
        Assert.Equal("ấ", MsgZoneChatNormal.VniDecode(MsgZoneChatNormal.VniEncode("ấ")));
        // ấ encodes to two bytes and decodes back to the one character.
        Assert.Equal(new byte[] { 0xE2, 0xEC }, MsgZoneChatNormal.VniEncode("ấ"));
        // An emoji outside the Basic Multilingual Plane has no VNI form and comes back as a single
        // "?".
        Assert.Equal("hi ?", MsgZoneChatNormal.Parse(new MsgZoneChatNormal { Say = "hi \U0001F600" }.ToBytes()).Say);
    }
}
