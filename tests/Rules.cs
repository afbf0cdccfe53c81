/*
 * Checks the window's refusal paths: no write without the consent box, URLs rejected before any
 * tag access, Type 2 capability and lock checks that leave the tag bytes unchanged, a missing card
 * that leaves the counters alone, and reader lists that are ambiguous or empty. It also checks
 * which URI prefix code is chosen.
 */
using System;
using System.IO;
using Xunit;

public class Rules : Window
{
    /// <summary>
    /// Status line shown for every refused or failed write.
    /// </summary>
    const string Stop="STOP · NOT VERIFIED / 未完成写入";

    [Fact]
    public void WriteNfcWaitsForConsent()
    {
        Start(); Press("https://tags.example/",false);
        Assert.Equal("CONFIRM FIRST / 请先确认",Shown()[0]);
        Assert.Equal(Blank(),File.ReadAllBytes(Tag));
    }

    [Theory]
    [InlineData("https://tags.example/",200,"URL must be 1-220 UTF-8 bytes")]
    [InlineData("https://me:pw@tags.example/",0,"Use a valid http(s) URL without credentials")]
    [InlineData("https://tags.example/a b",0,"URL must not contain whitespace")]
    public void RefusedUrlsLeaveTheTag(string url,int pad,string message)
    {
        // With pad 200 the URL is 21+200=221 UTF-8 bytes, one over the 220 limit.
        Start(); Press(url+new string('a',pad),true);
        Assert.Equal(Stop,Shown()[0]);
        Assert.StartsWith(message+"\r\n",Shown()[1]);
        Assert.Equal(Blank(),File.ReadAllBytes(Tag));
    }

    [Theory]
    [InlineData("https://www.tags.example/",2,"tags.example/")]
    [InlineData("HTTPS://tags.example/",0,"HTTPS://tags.example/")]
    public void UrlPrefixCodes(string url,byte code,string rest)
    {
        Start(); Press(url,true);
        Assert.Equal("✓ WRITE VERIFIED / 写入并核验成功",Shown()[0]);
        AssertTag(Tlv(code,rest));
    }

    [Theory]
    [InlineData(12,0xE2,"NOT_WRITTEN: tag is not verified as NFC Forum Type 2 NDEF")]
    [InlineData(15,0x0F,"NOT_WRITTEN: tag CC says read-only or unsupported access")]
    [InlineData(10,0x0F,"NOT_WRITTEN: lock bytes not clear. Stop for manual chip review")]
    [InlineData(14,0x02,"NOT_WRITTEN: URL needs 21 bytes but card capacity is 16")]
    public void Type2ChecksRefuseTheTag(int offset,byte value,string message)
    {
        // Bytes 12-15 are the capability container and byte 10 is a lock byte. A size byte of 2
        // gives 2*8=16 bytes, while the TLV for tags.example/ needs 7+13+1=21.
        var tag=Blank(); tag[offset]=value; File.WriteAllBytes(Tag,tag);
        Start(); Press("https://tags.example/",true);
        Assert.Equal(Stop,Shown()[0]);
        Assert.StartsWith(message+"\r\n",Shown()[1]);
        Assert.Equal(tag,File.ReadAllBytes(Tag));
    }

    [Fact]
    public void NoTagFailsAndCountersStay()
    {
        Start(); Press("https://tags.example/",true);
        Environment.SetEnvironmentVariable("WINSCARD_TAG",Tag+".missing");
        Press("https://www.tags.example/",true);
        Assert.Equal(Stop,Shown()[0]);
        Assert.StartsWith("Connect card (place one tag on reader) failed (0x80100069)\r\n",Shown()[1]);
        Environment.SetEnvironmentVariable("WINSCARD_TAG",Tag);
        // The failed connect left the counters alone, so this success makes Verified 2.
        Press("https://www.tags.example/",true);
        Assert.Contains("Verified: 2   Already same: 0",Shown()[1]);
    }

    [Theory]
    [InlineData("ACS ACR1552 1S CL Reader PICC 0|ACS ACR1552 1S CL Reader PICC 1","Multiple ACR1552U NFC readers detected. Please keep one reader connected.")]
    [InlineData("|","NFC PICC interface not available. Windows may only see SAM. Readers: No smart-card interfaces found.")]
    public void CheckDeviceRefusesAmbiguousOrMissingReaders(string readers,string message)
    {
        Start(); Environment.SetEnvironmentVariable("WINSCARD_READERS",readers); Detect();
        Assert.Equal("READER NOT READY / 读写器暂未就绪",Shown()[0]);
        Assert.Equal(message,Shown()[1]);
    }
}
