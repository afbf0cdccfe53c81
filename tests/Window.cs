using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Drives the real window that PririLiaNative.Run() builds, over the winscard stand-in in stubs/.
public abstract class Window : IDisposable
{
    protected readonly string Tag=Path.GetTempFileName();
    Form form; Thread ui;

    protected Window()
    {
        Environment.SetEnvironmentVariable("WINSCARD_READERS",null);
        Environment.SetEnvironmentVariable("WINSCARD_TAG",Tag);
        File.WriteAllBytes(Tag,Blank());
    }

    // An NTAG213-like tag: UID 04 A1 B2 / C3 D4 E5 F6, CC E1 10 12 00, an empty NDEF TLV in page 4.
    protected static byte[] Blank(){ var t=new byte[180]; new byte[]{0x04,0xA1,0xB2,0x97,0xC3,0xD4,0xE5,0xF6,0x10,0x48,0,0,0xE1,0x10,0x12,0,0x03,0x00,0xFE,0x00}.CopyTo(t,0); return t; }

    // The NDEF TLV that a URI record with this prefix code and rest leaves from page 4.
    protected static byte[] Tlv(byte code,string rest){ var r=Encoding.UTF8.GetBytes(rest); return new byte[]{0x03,(byte)(r.Length+5),0xD1,0x01,(byte)(r.Length+1),(byte)'U',code}.Concat(r).Concat(new byte[]{0xFE}).ToArray(); }

    protected void Start()
    {
        ui=new Thread(PririLiaNative.Run); ui.SetApartmentState(ApartmentState.STA); ui.Start();
        for(int i=0;i<300 && (form==null || Shown()[0].StartsWith("Checking reader"));i++){ Thread.Sleep(100); if(form==null && Application.OpenForms.Count>0 && Application.OpenForms[0].IsHandleCreated) form=Application.OpenForms[0]; }
        Assert.NotNull(form);
    }

    Control Part(int i){ return form.Controls[i]; }
    protected string[] Shown(){ return (string[])form.Invoke(new Func<string[]>(()=>new[]{Part(7).Text,Part(8).Text})); }
    protected void Press(string url,bool consent,int button=5){ form.Invoke(new Action(()=>{ Part(3).Text=url; ((CheckBox)Part(4)).Checked=consent; ((Button)Part(button)).PerformClick(); })); }
    protected void Detect(){ Press("https://tags.example/",false,6); }

    protected void AssertTag(byte[] ndef){ Assert.Equal(ndef,File.ReadAllBytes(Tag).Skip(16).Take(ndef.Length)); }

    public void Dispose(){ if(form!=null){ form.Invoke(new Action(form.Close)); ui.Join(); } File.Delete(Tag); }
}
