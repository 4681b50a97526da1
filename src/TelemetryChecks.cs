/*
 * Builds a fake address space in a Memory object and runs a GameTelemetry reader over it through
 * the Memory.Read callback. A pointer chain runs from a fixed root address to a local player, an
 * actor and hashed component entries. Each stage writes more structure, then calls Read and Check,
 * so order matters: later stages rely on earlier pointers and on values being restored after each
 * negative case. Check throws InvalidOperationException with the stage's message on the first
 * failed expectation. The stages run from a no-world state through position, inventory, effects,
 * equipment, attributes and NBT damage, then malformed, cyclic, expired and changing data, and end
 * with disposal.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
namespace Coastal;
internal static class TelemetryChecks
{
  internal static void Run()
  {
    // Map places the root region far above the 0x200000 start that Allocate counts up from.
    var m = new Memory(); m.Map(0x1128C0F90, 8);
    // Stores block and block+8 at pool+8 and pool+0x10, a pair eight bytes apart. The block's
    // first pointer aims at a fresh 0x2000-byte data area whose dword at +4 is zeroed.
    void Pool(long pool){long block=m.Allocate(),data=m.Allocate(0x2000);m.P(pool+8,block);m.P(pool+0x10,block+8);m.P(block,data);m.U(data+4,0);}
    long gameRoot=m.Allocate(),gameContext=m.Allocate(),client=m.Allocate(),shared=m.Allocate(),membership=m.Allocate(),playerNode=m.Allocate(),localPlayer=m.Allocate(),playerVtable=m.Allocate();
    m.P(0x1128C0F90,gameRoot);m.P(gameRoot+8,gameContext);m.P(gameContext+0x118,client);m.P(client+0x48,shared);m.B(shared+0x1f8,1);m.P(shared+0x9d0,membership);m.P(shared+0x9d8,1);
    m.P(membership+0x8,playerNode);m.P(playerNode+0x38,localPlayer);m.P(localPlayer,playerVtable);
    // The back pointer at localPlayer+0x1c8 ties the player to shared; it is cleared near the end
    // so Read must reject the mismatch.
    m.P(playerVtable+0xf0,0x10659EDD0);m.P(localPlayer+0x1c8,shared);
    // The base 0x100000000 is added to the moveRva values that Component writes, and reads of
    // unmapped addresses throw IOException.
    using var reader = new GameTelemetry(0x100000000, m.Read);
    // No registry is linked yet, so Read must still return a snapshot, but with InWorld false
    // rather than null.
    var s=reader.Read(); Check(s!=null&&!s.InWorld,"Menu reported a player.");
    long registry=m.Allocate(),context=m.Allocate();
    // The later expiry and changing-context cases alter context+8 and localPlayer+0x278.
    m.P(localPlayer+0x268,registry);m.P(localPlayer+0x270,context);m.U(localPlayer+0x278,1);m.U(context+8,1);Pool(registry+0x108);
    long buckets=m.Allocate(),entries=m.Allocate(),firstStorage=m.Allocate(),actorStorage=m.Allocate();
    // The begin/end pairs give eight 8-byte buckets and, at first, two 32-byte entries; Component
    // moves the entries end pointer.
    m.P(registry+0x78,buckets);m.P(registry+0x80,buckets+64);m.P(registry+0x98,entries);m.P(registry+0xa0,entries+64);
    for(var i=0;i<8;i++)m.P(buckets+i*8,-1);
    // Bucket 0 heads the chain at entry 0, whose next index 1 leads to entry 1; entry 1's next of
    // -1 ends the chain.
    m.P(buckets,0);m.P(entries,1);m.U(entries+8,0xacb47b38);m.P(entries+0x10,firstStorage);
    m.P(entries+0x20,-1);m.U(entries+0x28,0x85b93800);m.P(entries+0x30,actorStorage);
    Pool(firstStorage);Pool(actorStorage);
    // Adds entry entryIndex to the hashed table and links storage to type, whose +8 holds
    // base+moveRva, then storage+0x50 to a slot table to the returned component. Indices must be
    // given in order, because the end pointer becomes entries+(entryIndex+1)*32: index 2 writes at
    // entries+64 and moves the end to entries+96.
    long Component(string name,int entryIndex,long moveRva)
    {
      // 32-bit FNV-1a over the UTF-16 chars; the low three bits pick one of the eight buckets.
      uint hash=2166136261;foreach(var ch in name)hash=(hash^ch)*16777619u;
      // The current head becomes the new entry's next, so the entry is pushed onto the front of
      // its bucket chain.
      var bucket=buckets+(hash&7)*8;var previous=BitConverter.ToInt64(m.Read(bucket,8),0);
      long storage=m.Allocate(),type=m.Allocate(),slotTable=m.Allocate(),component=m.Allocate();
      Pool(storage);
      m.P(entries+entryIndex*32,previous);m.U(entries+entryIndex*32+8,hash);m.P(entries+entryIndex*32+0x10,storage);
      m.P(bucket,entryIndex);m.P(registry+0xa0,entries+(entryIndex+1)*32);
      m.P(storage,type);m.P(type+8,0x100000000+moveRva);m.P(storage+0x50,slotTable);m.P(slotTable,component);
      return component;
    }
    long actorSlots=m.Allocate(),actorSlot=m.Allocate(),actor=m.Allocate();
    m.P(actorStorage+0x50,actorSlots);m.P(actorSlots,actorSlot);m.P(actorSlot,actor);
    long vertex=m.Allocate(),rotation=m.Allocate(),dimension=m.Allocate();
    m.P(actor+0x248,vertex);m.P(actor+0x250,rotation);m.P(actor+0x1f0,dimension);m.Text(dimension+0x20,"Overworld");
    // Vertex holds two float triples. The expected X of -19.5 and Z of 10.5 are the midpoints of
    // -20/-19 and 10/11, while Y is 64 from the first triple.
    m.F(vertex,-20f);m.F(vertex+4,64f);m.F(vertex+8,10f);m.F(vertex+12,-19f);m.F(vertex+16,66f);m.F(vertex+20,11f);m.F(rotation+4,-90f);
    // actor+0x5e0 is still zero here, so the inventory read fails but must leave the position
    // snapshot intact.
    s=reader.Read(); Check(s!=null&&s.InWorld&&s.X==-19.5&&s.Y==64&&s.Z==10.5&&s.Yaw==-90&&s.Dimension=="Overworld"&&s.Inventory==null,"Player coordinates or independent inventory failure handling failed.");
    long items=m.Allocate(),container=m.Allocate(),containerType=m.Allocate(),slots=m.Allocate(0x2000),stack=m.Allocate(),item=m.Allocate();
    m.P(actor+0x5e0,items);m.P(items+0xb8,container);m.P(container,containerType);m.P(containerType+0x38,0x102B651B0);
    // The slot range is 0x1560 bytes, which is 36 slots of 0x98 bytes, matching the expected
    // length of 36.
    m.P(container+0x198,slots);m.P(container+0x1a0,slots+0x1560);m.P(slots+8,stack);m.P(stack,item);
    // The count byte sits at +0x22 of slot 0. The 15-byte id fits under Text's 16-byte threshold,
    // so it is stored inline.
    m.B(slots+0x22,24);m.Text(item+0x128,"minecraft:arrow");
    s=reader.Read(); var slotsRead=s?.Inventory; Check(slotsRead!=null&&slotsRead.Length==36&&slotsRead[0]==new GameTelemetry.ItemEntry("minecraft:arrow",24)&&slotsRead.Skip(1).All(i=>i.Count==0)&&s.SelectedSlot==0,"Inventory fixture failed.");
    // effects
    long effects=Component("MobEffectsComponent",2,0xC3D870),effectList=m.Allocate();
    // The list spans 0x1b0 bytes, three 0x90-byte records; only the records at +0x90 and +0x120
    // are filled, and two effects are expected.
    m.P(effects,effectList);m.P(effects+8,effectList+0x1b0);
    // The expected text pairs duration 1201 with 1:01 and the +0x20 value 1 with level 2.
    m.U(effectList+0x90,1);m.U(effectList+0x90+4,1201);m.U(effectList+0x90+0x20,1);
    // A duration of uint.MaxValue must be shown as ∞.
    m.U(effectList+0x120,2);m.U(effectList+0x120+4,uint.MaxValue);
    s=reader.Read(); var effectsRead=s?.Effects; Check(effectsRead!=null&&effectsRead.Length==2&&WorldMetrics.Effect(effectsRead[0])=="Speed 2 · 1:01"&&WorldMetrics.Effect(effectsRead[1])=="Slowness 1 · ∞","Effect timers or infinite effects failed.");
    // One bad amplifier nulls the whole Effects array; the value is restored so later reads are
    // unaffected.
    m.U(effectList+0x90+0x20,300);Check(reader.Read()?.Effects==null,"Invalid effect amplifier accepted.");m.U(effectList+0x90+0x20,1);
    // equipment container
    long equipment=Component("ActorEquipmentComponent",3,0x2983030),armorContainer=m.Allocate(),armorType=m.Allocate(),armorSlots=m.Allocate();
    m.P(equipment+8,armorContainer);m.P(armorContainer,armorType);m.P(armorType+0x38,0x100B8A3E0);
    // 760 bytes of slots is five 0x98-byte slots, matching the five armor entries. The slot reuses
    // the inventory stack and item, so renaming the item changes both; the 24-byte id is longer
    // than 15 and goes to its own allocation.
    m.B(armorContainer+8,18);m.P(armorContainer+0x1a0,armorSlots);m.P(armorContainer+0x1a8,armorSlots+760);m.P(armorSlots+8,stack);m.B(armorSlots+0x22,1);m.Text(item+0x128,"minecraft:diamond_helmet");
    var armorRead=reader.Read()?.Armor; Check(armorRead!=null&&armorRead.Length==5&&armorRead[0].Id=="minecraft:diamond_helmet"&&armorRead[0].Count==1,"Equipment component read failed.");
    // attributes
    long attributes=Component("AttributesComponent",4,0x998710),attributeList=m.Allocate(),health=m.Allocate();
    // The list spans one 0x88-byte record; moving the end to +0x89 below breaks that multiple and
    // must be rejected.
    m.P(attributes+0x18,attributeList);m.P(attributes+0x20,attributeList+0x88);m.P(attributeList+8,health);m.Text(health+0x10,"minecraft:health");
    m.F(attributeList+0x74,0);m.F(attributeList+0x78,20);m.F(attributeList+0x7c,18);
    Check(reader.Read()?.Attributes?.Single() is {Name:"minecraft:health",Value:18,Maximum:20},"Health attribute read failed.");
    // A NaN, a value of 21 above the maximum of 20, and zero are tried in turn; only zero is
    // accepted.
    m.F(attributeList+0x7c,float.NaN); s=reader.Read(); Check(s!=null&&s.InWorld&&s.Attributes==null,"Invalid health contaminated telemetry.");
    m.F(attributeList+0x7c,21); Check(reader.Read()?.Attributes==null,"Out-of-range attribute accepted.");
    m.F(attributeList+0x7c,0); Check(reader.Read()?.Attributes?.Single().Value==0,"Zero health rejected.");
    m.P(attributes+0x20,attributeList+0x89); Check(reader.Read()?.Attributes==null,"Misaligned attributes accepted.");
    m.P(attributes+0x20,attributeList+0x88);
    // component NBT
    m.Write(item+0x150,BitConverter.GetBytes((ushort)100));
    long nbt=m.Allocate(),root=m.Allocate(),tree=m.Allocate();
    m.P(armorSlots+0x10,nbt);m.P(nbt+8,root);m.P(nbt+0x10,1);
    // The root's tree holds one node with key "Damage"; the node's +0x68 byte is a tag type and
    // +0x48 is its value.
    m.P(root+8,tree);m.P(tree,root);m.P(tree+0x10,root);m.B(root+0x19,1);m.Text(tree+0x20,"Damage");
    m.B(tree+0x68,3);m.U(tree+0x48,95);s=reader.Read(); Check(s?.Armor?[0].Damage==95&&WorldMetrics.Durability(s.Armor[0])==5,"NBT durability read or remaining percentage failed.");
    m.B(tree+0x68,8);Check(reader.Read()?.Armor?[0].Damage==null,"Noninteger damage tag accepted.");
    m.B(tree+0x68,3);m.U(tree+0x48,101);Check(reader.Read()?.Armor?[0].Damage==null,"Damage above maximum accepted.");
    // Pointing the node's +0x10 at itself under a non-matching key makes a cycle that the reader
    // must leave without returning damage.
    m.U(tree+0x48,95);m.Text(tree+0x20,"AnotherTag");m.P(tree+0x10,tree);
    s=reader.Read(); Check(s?.Armor?[0].Damage==null,"Cyclic NBT tree accepted.");
    m.Text(tree+0x20,"Damage");m.P(tree+0x10,root);
    m.B(armorContainer+8,19);Check(reader.Read()?.Armor==null,"Wrong equipment container type accepted.");m.B(armorContainer+8,18);
    // malformed inventory must not erase the already-read player snapshot
    m.P(container+0x1a0,slots+0x14c8); s=reader.Read(); Check(s!=null&&s.InWorld&&s.Inventory==null,"Malformed inventory was accepted.");
    // Unlike component faults, nonfinite position makes the whole Read return null.
    m.F(vertex,float.NaN); Check(reader.Read()==null,"Nonfinite coordinates accepted.");m.F(vertex,-20);
    // cyclic component table cannot hang telemetry
    m.P(entries,0);m.U(entries+8,123);
    s=reader.Read(); Check(s!=null&&!s.InWorld,"Cyclic component table did not terminate safely.");m.P(entries,1);m.U(entries+8,0xacb47b38);
    // reject expired or concurrently changed player context
    m.U(context+8,0);s=reader.Read();Check(s!=null&&!s.InWorld,"Expired player context accepted.");m.U(context+8,1);
    // The second read of the context block changes localPlayer+0x278. Read must notice this and
    // return null.
    int reads=0;byte[] DifferentContext(long address,int len){var value=m.Read(address,len);if(address==localPlayer+0x268&&++reads==2)value[16]=2;return value;}
    using (var changing=new GameTelemetry(0x100000000,DifferentContext)) Check(changing.Read()==null,"Changing player context accepted.");
    m.P(localPlayer+0x1c8,0);
    Check(reader.Read()==null,"Mismatched game owner accepted.");
    // A second Dispose must not throw, and a disposed reader must return null.
    reader.Dispose();
    reader.Dispose();
    Check(reader.Read()==null,"Disposed telemetry reader returned data.");
  }
  private static void Check(bool result,string message){if(!result)throw new InvalidOperationException(message);}
  /// <summary>
  /// Regions are keyed by start address. Reads and writes scan them and must fit inside a single
  /// region, so a range that crosses two regions throws. Allocate rounds each advance up to 4 KiB,
  /// e.g. 0x2000 moves next by 0x2000.
  /// </summary>
  private sealed class Memory
  {
    private readonly Dictionary<long,byte[]> regions=new();private long next=0x200000;
    public long Allocate(int size=0x1000){var address=next;next+=(size+0xfff)/0x1000*0x1000;regions.Add(address,new byte[size]);return address;}
    public void Map(long address,int size)=>regions.Add(address,new byte[size]);
    public byte[] Read(long address,int size){foreach(var(start,bytes)in regions)if(address>=start&&address-start<=bytes.Length-size)return bytes.AsSpan((int)(address-start),size).ToArray();throw new IOException("Unmapped fixture memory");}
    public void Write(long address,byte[] value){foreach(var(start,bytes)in regions)if(address>=start&&address-start<=bytes.Length-value.Length){value.CopyTo(bytes,(int)(address-start));return;}throw new InvalidOperationException("Invalid fixture write");}
    public void P(long address,long value)=>Write(address,BitConverter.GetBytes(value));
    public void U(long address,uint value)=>Write(address,BitConverter.GetBytes(value));
    public void F(long address,float value)=>Write(address,BitConverter.GetBytes(value));
    public void B(long address,byte value)=>Write(address,[value]);
    public void Text(long address,string text)
    {
      var bytes=Encoding.UTF8.GetBytes(text);
      // Strings under 16 bytes are written inline; longer ones go to a new allocation whose
      // pointer is stored at address. +0x10 holds the length and +0x18 holds the larger of 15 and
      // the length.
      if(bytes.Length<16)Write(address,bytes);else {var data=Allocate();Write(data,bytes);P(address,data);}
      P(address+0x10,bytes.Length);P(address+0x18,Math.Max(15,bytes.Length));
    }
  }
}
