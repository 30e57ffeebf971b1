/*
 * Reads the first embedded resource whose name ends in manifest.txt and turns each key=value line
 * into a setting, a list entry or an install action. Values split on | into positional parts whose
 * meaning depends on the key. Blank lines, # lines, lines without = and unknown keys are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

/// <summary>Parsed manifest — `key=a|b|c` lines, `#` comments, optional @VARIANT suffix.</summary>
class Cfg
{
    public string Title="",Subtitle="",Credit="تعريب: سليم الراوي  —  الإصدار V1  —  جميع الحقوق محفوظة",Folder="",Brand="سليم الراوي";
    public List<string> Markers=new List<string>();
    public List<string> Procs=new List<string>();
    public List<string> Notes=new List<string>();
    public List<Act> Acts=new List<Act>();
    public List<string[]> Variants=new List<string[]>();

    public bool DeepFind;
    public static Cfg Load()
    {
        var c=new Cfg(); string txt;
        var asm=System.Reflection.Assembly.GetExecutingAssembly();
        // First throws if no resource name ends with manifest.txt, so loading fails here without
        // the manifest.
        var rn=asm.GetManifestResourceNames().First(x=>x.EndsWith("manifest.txt"));
        using(var st=asm.GetManifestResourceStream(rn)) txt=new StreamReader(st,Encoding.UTF8).ReadToEnd();
        foreach(var raw in txt.Split('\n'))
        {
            // Trims carriage returns left by CRLF line endings, spaces and a byte order mark
            // before the blank and # tests.
            var l=raw.Trim('\r',' ','\uFEFF'); if(l.Length==0||l[0]=='#')continue;
            var eq=l.IndexOf('='); if(eq<0)continue;
            // Only the first = splits key from value, so a value may itself contain =, and plain
            // settings keep the whole value.
            var key=l.Substring(0,eq); var val=l.Substring(eq+1);
            var p=val.Split('|');
            string v=null; int at=key.IndexOf('@');
            // An @ at position 0 is not a suffix; for example copy@x=a|b gives key copy and
            // variant x.
            if(at>0){v=key.Substring(at+1);key=key.Substring(0,at);}
            // The count taken before the switch shows whether this line added an action, so a
            // suffix on a setting such as title is ignored.
            int before=c.Acts.Count;
            switch(key)
            {
                case "title":c.Title=val;break;
                case "brand":c.Brand=val;break;case "deepfind":c.DeepFind=val=="1";break;
                case "subtitle":c.Subtitle=val;break;
                case "credit":c.Credit=val;break;
                case "folder":c.Folder=val;break;
                case "marker":c.Markers.Add(val);break;
                case "proc":c.Procs.Add(val);break;
                // Required parts are indexed directly, so a line with too few | parts throws; only
                // parts guarded by p.Length are optional.
                case "copy":c.Acts.Add(new Act{Kind="copy",Src=p[0],Dst=p[1],Vanilla=p.Length>2?p[2]:null});break;
                case "patch":c.Acts.Add(new Act{Kind="patch",Src=p[0],Dst=p[1]});break;
                case "upk":c.Acts.Add(new Act{Kind="upk",Src=p[0],Dst=p[1],Num=p[2]});break;
                case "swap":c.Acts.Add(new Act{Kind="swap",Src=p[0],Dst=p[1],Num=p.Length>2?p[2]:null});break;
                case "swapopt":c.Acts.Add(new Act{Kind="swapopt",Src=p[0],Dst=p[1],Num=p.Length>2?p[2]:null});break;
                case "crc0":c.Acts.Add(new Act{Kind="crc0",Dst=p[0]});break;
                case "tree":c.Acts.Add(new Act{Kind="tree",Src=p[0],Dst=p[1],Root=p.Length>2?p[2]:"game"});break;
                case "lang":c.Acts.Add(new Act{Kind="lang",Dst=p[0],Root=p[1],Num=p[2],List=p[3],Vanilla=p[4]});break;
                case "append":c.Acts.Add(new Act{Kind="append",Src=p[0],Dst=p[1],Num=p[2]});break;
                case "poke":c.Acts.Add(new Act{Kind="poke",Src=p[0],Dst=p[1],Num=p[2],Vanilla=p.Length>3?p[3]:null});break;
                case "drop":c.Acts.Add(new Act{Kind="drop",Dst=p[0]});break;
                case "wtfont":c.Acts.Add(new Act{Kind="wtfont",Dst=p[0]});break;
                case "blk":c.Acts.Add(new Act{Kind="blk",Dst=p[0],Src=p[1],Num=p[2]});break;
                case "note":c.Notes.Add(val);break;
                case "reg":c.Acts.Add(new Act{Kind="reg",Dst=p[0],Src=p[1],Num=p[2],Vanilla=p[3]});break;
                case "kv":c.Acts.Add(new Act{Kind="kv",Dst=p[0],Root=p[1],Src=p[2],Num=p[3],Vanilla=p[4]});break;
                case "variant":c.Variants.Add(p);break;
            }
            if(v!=null&&c.Acts.Count>before)c.Acts[c.Acts.Count-1].Variant=v;
        }
        return c;
    }
}
