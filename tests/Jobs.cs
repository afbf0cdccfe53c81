/*
 * Checks the normal paths of the tag-writing window: startup finds the contactless reader
 * interface, a reader list with only a SAM interface is refused and listed, and a written URL is
 * verified on the tag, with an identical repeat counted as already same.
 */
using System;
using Xunit;

public class Jobs : Window
{
    [Fact]
    public void StartFindsTheContactlessInterface()
    {
        Start();
        Assert.Equal("✓ READER READY / 读写器已就绪",Shown()[0]);
        Assert.StartsWith("ACS: ACS ACR1552 1S CL Reader PICC 0\r\n",Shown()[1]);
    }

    [Fact]
    public void CheckDeviceListsWhatItFoundWhenOnlySamIsThere()
    {
        Start();
        Environment.SetEnvironmentVariable("WINSCARD_READERS","ACS ACR1552 1S CL Reader SAM 0|Other Reader 0");
        Detect();
        Assert.Equal("READER NOT READY / 读写器暂未就绪",Shown()[0]);
        Assert.Equal("NFC PICC interface not available. Windows may only see SAM. Readers: ACS ACR1552 1S CL Reader SAM 0 | Other Reader 0",Shown()[1]);
    }

    [Fact]
    public void WriteNfcWritesVerifiesAndCounts()
    {
        Start();
        Press("https://tags.example/",true);
        Assert.Equal("✓ WRITE VERIFIED / 写入并核验成功",Shown()[0]);
        Assert.Contains("Verified: 1   Already same: 0   Tag: ***D4E5F6",Shown()[1]);
        AssertTag(Tlv(4,"tags.example/"));
        // Writing the same URL again finds matching content, so only the second counter rises.
        Press("https://tags.example/",true);
        Assert.Equal("✓ ALREADY WRITTEN / 原内容已相同",Shown()[0]);
        Assert.Contains("Verified: 1   Already same: 1",Shown()[1]);
    }
}
