/*
 * A Windows Forms tool that writes one http(s) address as an NFC URI record onto a Type 2 tag
 * through an ACS ACR1552 reader over PC/SC (winscard). Each write click follows a fixed chain:
 * validate the URL, open a PC/SC context, require exactly one matching reader, connect, read the
 * UID, check the tag's capability and lock bytes, then write and read back. Reads are done first,
 * and if the tag already holds the same bytes, nothing is written. Every failure becomes an
 * InvalidOperationException whose message is shown in the window, and counters of verified and
 * unchanged tags persist while the window stays open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// All state lives in the form built by Run; the helpers below share nothing except the card and
/// context handles passed to them.
/// </summary>
public static class PririLiaNative
{
    [DllImport("winscard.dll")] static extern int SCardEstablishContext(uint scope,IntPtr reserved1,IntPtr reserved2,out IntPtr context);
    [DllImport("winscard.dll")] static extern int SCardReleaseContext(IntPtr context);
    [DllImport("winscard.dll", CharSet=CharSet.Unicode)] static extern int SCardListReaders(IntPtr context,string groups,[Out] char[] readers,ref uint count);
    [DllImport("winscard.dll", CharSet=CharSet.Unicode)] static extern int SCardConnect(IntPtr context,string reader,uint shareMode,uint protocols,out IntPtr card,out uint activeProtocol);
    [DllImport("winscard.dll")] static extern int SCardDisconnect(IntPtr card,uint disposition);
    [DllImport("winscard.dll")] static extern int SCardTransmit(IntPtr card,ref SCardIoRequest sendPci,[In] byte[] send,uint sendLength,IntPtr recvPci,[Out] byte[] receive,ref uint receiveLength);
    /// <summary>
    /// Protocol-control header passed to SCardTransmit; PciLength must equal the struct's own size,
    /// which is 8 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct SCardIoRequest { public uint Protocol; public uint PciLength; }

    /// <summary>
    /// Scope 2 is the winscard system scope; a failed call throws, so callers always get a usable
    /// handle.
    /// </summary>
    static IntPtr OpenContext(){ IntPtr h; Check(SCardEstablishContext(2,IntPtr.Zero,IntPtr.Zero,out h),"EstablishContext: Windows Smart Card service/driver"); return h; }
    static void Check(int rc,string operation){ if(rc!=0) throw new InvalidOperationException(operation+" failed (0x"+((uint)rc).ToString("X8")+")"); }
    /// <summary>
    /// Uses the two-call pattern: a null buffer asks for the length in chars, then the second call
    /// fills a NUL-separated multi-string whose trailing empty entries are dropped. The no-readers
    /// code returns an empty list instead of throwing, and lengths of zero or over 8192 are
    /// rejected.
    /// </summary>
    static List<string> ReaderNames(IntPtr context){ uint count=0; int rc=SCardListReaders(context,null,null,ref count); if(rc==unchecked((int)0x8010002E)) return new List<string>(); Check(rc,"ListReaders"); if(count==0 || count>8192) throw new InvalidOperationException("Invalid reader-list length"); char[] data=new char[count]; Check(SCardListReaders(context,null,data,ref count),"ListReaders data"); return new List<string>(new string(data).Split(new[]{'\0'},StringSplitOptions.RemoveEmptyEntries)); }
    /// <summary>
    /// Keeps names containing ACR1552 but drops any that also contain SAM (both case-insensitive),
    /// so only the contactless interfaces remain.
    /// </summary>
    static List<string> ACSReaders(IntPtr context){ var result=new List<string>(); foreach(var name in ReaderNames(context)){ if(name.IndexOf("ACR1552",StringComparison.OrdinalIgnoreCase)<0) continue; if(name.IndexOf("SAM",StringComparison.OrdinalIgnoreCase)>=0) continue; result.Add(name);} return result; }
    /// <summary>
    /// Exactly one match is required; with two or more it throws rather than guess which one to
    /// use.
    /// </summary>
    static string RequireReader(IntPtr context){ var r=ACSReaders(context); if(r.Count==0) throw new InvalidOperationException("No ACS ACR1552U reader detected. Check USB and ACS driver."); if(r.Count>1) throw new InvalidOperationException("Multiple ACR1552 interfaces found. Disconnect extras; refuse ambiguous selection."); return r[0]; }
    /// <summary>
    /// Shared mode (2) with T=0 or T=1 (3) as allowed protocols. The nested finally blocks
    /// disconnect the card before the context is released, and the context is still released if the
    /// connect itself throws.
    /// </summary>
    static void WithCard(Action<IntPtr,uint,string> operation){ IntPtr ctx=OpenContext(); try{ string reader=RequireReader(ctx); IntPtr card; uint protocol; Check(SCardConnect(ctx,reader,2,3,out card,out protocol),"Connect card (place one tag on reader)"); try{ operation(card,protocol,reader);} finally{ SCardDisconnect(card,0);} } finally{ SCardReleaseContext(ctx);} }
    /// <summary>
    /// n is in/out: the buffer size goes in and the response length comes out. Only the status 90
    /// 00 passes, and it is stripped from the result; for example, a 6-byte response gives 4 data
    /// bytes.
    /// </summary>
    static byte[] Transmit(IntPtr card,uint protocol,byte[] apdu){ var pci=new SCardIoRequest{Protocol=protocol,PciLength=(uint)Marshal.SizeOf(typeof(SCardIoRequest))}; byte[] recv=new byte[512]; uint n=(uint)recv.Length; Check(SCardTransmit(card,ref pci,apdu,(uint)apdu.Length,IntPtr.Zero,recv,ref n),"Transmit PC/SC command"); if(n<2 || n>recv.Length) throw new InvalidOperationException("Invalid APDU response length"); byte sw1=recv[n-2],sw2=recv[n-1]; if(sw1!=0x90 || sw2!=0) throw new InvalidOperationException("Tag APDU refused 0x"+sw1.ToString("X2")+sw2.ToString("X2")+". STOP, do not retry blindly."); byte[] data=new byte[n-2]; Array.Copy(recv,data,data.Length); return data; }
    /// <summary>
    /// Read Binary pseudo-APDU for one page, with the page number in P2 as one byte; Type 2 pages
    /// are 4 bytes, so any other length throws.
    /// </summary>
    static byte[] ReadPage(IntPtr card,uint protocol,int page){ if(page<0 || page>255) throw new InvalidOperationException("Page out of supported range"); var result=Transmit(card,protocol,new byte[]{0xFF,0xB0,0x00,(byte)page,0x04}); if(result.Length!=4) throw new InvalidOperationException("Unexpected page size "+result.Length+" at page "+page); return result; }
    /// <summary>
    /// Pages 0 to 3 hold UID, lock and capability data on Type 2 tags, so writes start at page 4
    /// and always carry exactly 4 bytes.
    /// </summary>
    static void WritePage(IntPtr card,uint protocol,int page,byte[] data){ if(page<4 || page>255 || data.Length!=4) throw new InvalidOperationException("Refusing reserved/invalid page write"); Transmit(card,protocol,new byte[]{0xFF,0xD6,0x00,(byte)page,0x04,data[0],data[1],data[2],data[3]}); }
    /// <summary>
    /// Get Data for the UID, returned as uppercase hex without separators; for example, bytes 04 A1
    /// B2 C3 give "04A1B2C3".
    /// </summary>
    static string UID(IntPtr card,uint protocol){ var result=Transmit(card,protocol,new byte[]{0xFF,0xCA,0x00,0x00,0x00}); if(result.Length<4 || result.Length>10) throw new InvalidOperationException("Unexpected NFC UID length; refusing write"); return BitConverter.ToString(result).Replace("-",""); }
    /// <summary>
    /// Page 3 is the capability container: E1 magic, major version 1 in the high nibble, and a low
    /// nibble of 0 meaning write access granted. Page 2 bytes 2 and 3 are the static lock bytes and
    /// must be zero. The data area size is cc[2]*8, so 0x12 gives 144 bytes; zero is rejected.
    /// </summary>
    static int CheckType2(IntPtr card,uint protocol){ var cc=ReadPage(card,protocol,3); if(cc[0]!=0xE1 || (cc[1]>>4)!=1) throw new InvalidOperationException("NOT_WRITTEN: tag is not verified as NFC Forum Type 2 NDEF"); if((cc[3]&0x0F)!=0) throw new InvalidOperationException("NOT_WRITTEN: tag CC says read-only or unsupported access"); var locks=ReadPage(card,protocol,2); if(locks[2]!=0 || locks[3]!=0) throw new InvalidOperationException("NOT_WRITTEN: lock bytes not clear. Stop for manual chip review"); int capacity=cc[2]*8; if(capacity<8 || capacity>4096) throw new InvalidOperationException("NOT_WRITTEN: invalid/unhandled Type 2 capacity"); return capacity; }
    /// <summary>
    /// Trims first, so surrounding spaces are allowed, but any whitespace inside the URL is
    /// rejected. The 220-byte limit counts UTF-8 bytes, not characters.
    /// </summary>
    static string ValidateURL(string entered){ string value=(entered??"").Trim(); if(Encoding.UTF8.GetByteCount(value)>220 || value.Length==0) throw new InvalidOperationException("URL must be 1-220 UTF-8 bytes"); Uri uri; if(!Uri.TryCreate(value,UriKind.Absolute,out uri) || (uri.Scheme!="https" && uri.Scheme!="http") || string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo)) throw new InvalidOperationException("Use a valid http(s) URL without credentials"); foreach(char c in value) if(char.IsWhiteSpace(c)) throw new InvalidOperationException("URL must not contain whitespace"); return value; }
    static byte[] EncodeURL(string value){ string normalized=ValidateURL(value); string[] prefixes={"https://www.","http://www.","https://","http://"}; byte[] codes={2,1,4,3}; int idx=-1; for(int i=0;i<prefixes.Length;i++) if(normalized.StartsWith(prefixes[i],StringComparison.Ordinal)){idx=i;break;} string suffix=idx<0?normalized:normalized.Substring(prefixes[idx].Length); byte[] suffixBytes=Encoding.UTF8.GetBytes(suffix); var payload=new byte[suffixBytes.Length+1]; payload[0]=(byte)(idx<0?0:codes[idx]); Array.Copy(suffixBytes,0,payload,1,suffixBytes.Length); if(payload.Length>255) throw new InvalidOperationException("NDEF URL payload is too long"); var record=new byte[payload.Length+4]; record[0]=0xD1; record[1]=0x01; record[2]=(byte)payload.Length; record[3]=(byte)'U'; Array.Copy(payload,0,record,4,payload.Length); if(record.Length>=255) throw new InvalidOperationException("NDEF TLV short length exceeded"); var message=new byte[record.Length+3]; message[0]=0x03; message[1]=(byte)record.Length; Array.Copy(record,0,message,2,record.Length); message[message.Length-1]=0xFE; return message; }
    /// <summary>
    /// Encoding runs before any card access, so a bad URL never touches the tag. A 21-byte message
    /// needs 6 pages, zero-padded to 24 bytes, and only the first 21 bytes are compared. Page 4 is
    /// first set to an empty NDEF TLV so a torn write leaves an empty message, not a partial one.
    /// The real page 4 goes last, after pages 5 onward. Returns false when the content was already
    /// identical and true after a verified write.
    /// </summary>
    static bool WriteAndVerify(IntPtr card,uint protocol,string value){ byte[] message=EncodeURL(value); int capacity=CheckType2(card,protocol); if(message.Length>capacity) throw new InvalidOperationException("NOT_WRITTEN: URL needs "+message.Length+" bytes but card capacity is "+capacity); int pages=(message.Length+3)/4; if(4+pages>256) throw new InvalidOperationException("Tag address exceeds PCSC page limit"); byte[] padded=new byte[pages*4]; Array.Copy(message,padded,message.Length); byte[] existing=new byte[padded.Length]; for(int i=0;i<pages;i++) Array.Copy(ReadPage(card,protocol,4+i),0,existing,i*4,4); bool same=true; for(int i=0;i<message.Length;i++) if(existing[i]!=message[i]) {same=false;break;} if(same) return false; WritePage(card,protocol,4,new byte[]{0x03,0x00,0xFE,0x00}); for(int i=1;i<pages;i++){ byte[] chunk=new byte[4]; Array.Copy(padded,i*4,chunk,0,4); WritePage(card,protocol,4+i,chunk);} byte[] first=new byte[4]; Array.Copy(padded,0,first,0,4); WritePage(card,protocol,4,first); byte[] check=new byte[padded.Length]; for(int i=0;i<pages;i++) Array.Copy(ReadPage(card,protocol,4+i),0,check,i*4,4); for(int i=0;i<message.Length;i++) if(check[i]!=message[i]) throw new InvalidOperationException("WRITE_UNVERIFIED: readback differs. STOP. Do not count success."); return true; }
    /// <summary>
    /// Fixed-size label placed at absolute coordinates; the layout does not resize with the form.
    /// </summary>
    static Label MakeLabel(string text,int x,int y,int w,int h){ var l=new Label(); l.Text=text; l.SetBounds(x,y,w,h); l.AutoSize=false; return l; }
    /// <summary>
    /// The heading turns red for errors and green otherwise; the detail text replaces whatever the
    /// info box held before.
    /// </summary>
    static void SetMessage(Label state,TextBox info,string heading,string text,bool error){ state.Text=heading; state.ForeColor=error?Color.FromArgb(154,43,30):Color.FromArgb(20,100,61); info.Text=text; }

    /// <summary>
    /// Windows Forms requires a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        // Any exception that escapes Run, including one thrown while building the form, is shown
        // in a dialog and sets exit code 10.
        try { Run(); }
        catch(Exception ex){ MessageBox.Show("PririLia 无法启动 / Unable to start.\r\n"+ex.Message,"PririLia NFC Writer",MessageBoxButtons.OK,MessageBoxIcon.Error); Environment.ExitCode=10; }
    }

    public static void Run()
    {
        // Must run before any control is created, or the settings do not apply.
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        var form=new Form();
        form.Text="PririLia · NFC Writer · C0-003 TEST"; form.ClientSize=new Size(760,478); form.MinimumSize=new Size(720,465); form.StartPosition=FormStartPosition.CenterScreen; form.Font=new Font("Segoe UI",10); form.BackColor=Color.White;
        var title=MakeLabel("PririLia · NFC Writer",24,18,710,40); title.Font=new Font("Segoe UI",20,FontStyle.Bold);
        var sub=MakeLabel("客户自己写 NFC 礼品 / Write your own NFC gifts",24,65,710,32); sub.ForeColor=Color.FromArgb(66,70,74);
        var urlLabel=MakeLabel("1. Website / 要写入的网址",24,110,705,25);
        var url=new TextBox(); url.Text="https://tags.example/"; url.SetBounds(24,140,708,32); url.Font=new Font("Segoe UI",12);
        var consent=new CheckBox(); consent.Text="允许覆盖这枚测试 NFC 标签 / I agree to overwrite this test tag"; consent.SetBounds(24,186,708,33); consent.ForeColor=Color.FromArgb(75,78,82);
        var write=new Button(); write.Text="2. WRITE NFC / 写入礼品"; write.SetBounds(24,232,450,59); write.Font=new Font("Segoe UI",16,FontStyle.Bold); write.BackColor=Color.FromArgb(23,73,112); write.ForeColor=Color.White; write.FlatStyle=FlatStyle.Flat; write.FlatAppearance.BorderSize=0;
        var detect=new Button(); detect.Text="Check device / 检查设备"; detect.SetBounds(489,232,243,59); detect.FlatStyle=FlatStyle.System;
        var status=MakeLabel("Checking reader / 正在检查读写器...",24,309,708,34); status.Font=new Font("Segoe UI",12,FontStyle.Bold); status.ForeColor=Color.FromArgb(75,85,99);
        var info=new TextBox(); info.Multiline=true; info.ReadOnly=true; info.ScrollBars=ScrollBars.Vertical; info.SetBounds(24,351,708,72); info.BackColor=Color.FromArgb(248,249,250); info.Text="Place one writable NFC gift on the reader. 放上一件可写入的 NFC 礼品。";
        var footer=MakeLabel("C0-003 TEST · Local / offline · Type 2 NFC only · No factory programming",24,441,708,25); footer.ForeColor=Color.Gray;
        form.Controls.AddRange(new Control[]{title,sub,urlLabel,url,consent,write,detect,status,info,footer});
        // Captured by the click handler, so the counts build up across writes until the window
        // closes.
        int successes=0,already=0;
        // Opens its own short-lived context, separate from WithCard. It lists every reader so the
        // message can name what Windows does see when no ACR1552 contactless interface is found.
        // All errors are shown in the window instead of being thrown.
        Action inspect=delegate(){ try{ IntPtr ctx=OpenContext(); try{ var names=ReaderNames(ctx); var acs=ACSReaders(ctx); if(acs.Count==0){ string found=names.Count==0?"No smart-card interfaces found.":string.Join(" | ",names.ToArray()); throw new InvalidOperationException("NFC PICC interface not available. Windows may only see SAM. Readers: "+found); } if(acs.Count>1) throw new InvalidOperationException("Multiple ACR1552U NFC readers detected. Please keep one reader connected."); SetMessage(status,info,"✓ READER READY / 读写器已就绪","ACS: "+acs[0]+"\r\nPlace one NFC gift, choose the URL, then press WRITE NFC.",false); }finally{SCardReleaseContext(ctx);} }catch(Exception ex){SetMessage(status,info,"READER NOT READY / 读写器暂未就绪",ex.Message,true);} };
        // Runs once when the window first appears and again on demand.
        detect.Click+=delegate{inspect();}; form.Shown+=delegate{inspect();};
        // The consent tick is not cleared afterward, so one tick covers later writes too. The
        // button is disabled during the synchronous card work so clicks cannot overlap, and
        // finally re-enables it. The UID is read before writing, and only its last six hex
        // characters are shown. A thrown exception leaves both counters unchanged.
        write.Click+=delegate{ if(!consent.Checked){SetMessage(status,info,"CONFIRM FIRST / 请先确认","Tick the overwrite checkbox once before writing your test tag.",true);return;} write.Enabled=false; form.UseWaitCursor=true; try{ string target=ValidateURL(url.Text); bool changed=false; string uidTail=""; WithCard(delegate(IntPtr card,uint protocol,string reader){ string uid=UID(card,protocol); uidTail=uid.Substring(Math.Max(0,uid.Length-6)); changed=WriteAndVerify(card,protocol,target); }); if(changed) successes++; else already++; SetMessage(status,info,changed?"✓ WRITE VERIFIED / 写入并核验成功":"✓ ALREADY WRITTEN / 原内容已相同","URL: "+target+"\r\nVerified: "+successes+"   Already same: "+already+"   Tag: ***"+uidTail+"\r\nRemove the tag. Put the next one, then press WRITE NFC again.",false); }catch(Exception ex){SetMessage(status,info,"STOP · NOT VERIFIED / 未完成写入",ex.Message+"\r\nDo not repeatedly write this tag. Copy this message for support.",true);} finally{form.UseWaitCursor=false;write.Enabled=true;} };
        // Blocks until the form closes.
        Application.Run(form);
    }
}
