/*
 * Finds a sample loop in AIFF bytes by walking the chunks after the 12-byte FORM header. It
 * collects MARK marker positions, the INST mode with its begin and end marker ids, and a loop from
 * a stoc application chunk named VADPCMLOOPS. That application loop wins. Otherwise, INST modes 1
 * or 2 resolve their markers into a loop with count -1. Either loop must end within frames, else
 * null.
 */
using System.Buffers.Binary;
using System.Text;
namespace Sm64DecompLevelViewer.Services;
internal static class AiffLoopReader { public static AiffLoop? Read(byte[] data,int frames){ if(data.Length<12||Encoding.ASCII.GetString(data,0,4)!="FORM")return null; var m=new Dictionary<int,int>();int inst=0,pref=0,psus=0;AiffLoop? vad=null;int o=12;while(o<=data.Length-8){string id=Encoding.ASCII.GetString(data,o,4);uint size=BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(o+4,4));o+=8;if(size>(uint)(data.Length-o))break;var b=data.AsSpan(o,(int)size);
// Each marker has a 2-byte id, a 4-byte position and a counted name, with the count byte plus text
// padded to even length; a 3-character name gives n=4 and a 10-byte step.
if(id=="MARK"&&b.Length>=2){int c=BinaryPrimitives.ReadUInt16BigEndian(b);int p=2;for(int i=0;i<c&&p+6+1<=b.Length;i++){int mid=BinaryPrimitives.ReadUInt16BigEndian(b.Slice(p,2));uint at=BinaryPrimitives.ReadUInt32BigEndian(b.Slice(p+2,4));if(at<=int.MaxValue)m[mid]=(int)at;int n=1+b[p+6];p+=6+((n+1)&~1);}}
else if(id=="INST"&&b.Length>=14){inst=BinaryPrimitives.ReadUInt16BigEndian(b.Slice(8,2));pref=BinaryPrimitives.ReadUInt16BigEndian(b.Slice(10,2));psus=BinaryPrimitives.ReadUInt16BigEndian(b.Slice(12,2));}
else if(id=="APPL"&&b.Length>=5&&Encoding.ASCII.GetString(b[..4])=="stoc"){int n=b[4],p=5+n+1&~1;if(p+16<=b.Length&&n==11&&Encoding.ASCII.GetString(b.Slice(5,n))=="VADPCMLOOPS"&&BinaryPrimitives.ReadUInt16BigEndian(b.Slice(p,2))==1&&BinaryPrimitives.ReadUInt16BigEndian(b.Slice(p+2,2))>0){int st=BinaryPrimitives.ReadInt32BigEndian(b.Slice(p+4,4)),en=BinaryPrimitives.ReadInt32BigEndian(b.Slice(p+8,4)),pr=BinaryPrimitives.ReadInt32BigEndian(b.Slice(p+12,4));if(st>=0&&en>st&&en<=frames&&pr!=0)vad=new AiffLoop(st,en,pr,false);}}
long next=o+size+(size&1);if(next>data.Length)break;o=(int)next;}if(vad is not null)return vad;if(inst==1||inst==2)if(m.TryGetValue(pref,out int s)&&m.TryGetValue(psus,out int e)&&s>=0&&e>s&&e<=frames)return new AiffLoop(s,e,-1,inst==2);return null; }}
