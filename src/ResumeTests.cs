/*
 * Tests resumable downloads against an in-memory HTTP handler instead of a network. The checks
 * share one state directory and must run in this order: an interrupted download, its resume, a
 * repeat, recovery from the committing phase, a Range-ignoring server, and concurrent calls.
 */
using System.Net.Http.Headers;using System.Net;using System.Security.Cryptography;using System.Text.Json;
namespace DirektDrop;
internal static class ResumeTests{
 /// <summary>
 /// The fixture is the client's handler, so no request leaves the process; Check throws on the
 /// first failure, so results only collects passes.
 /// </summary>
 public static async Task Run(string root,List<string> results){string receive=Path.Combine(root,"resume-received"),data=Path.Combine(root,"resume-state");using var fixture=new Fixture();using var http=new HttpClient(fixture){BaseAddress=new("https://127.0.0.1")};void Check(bool ok,string name){if(!ok)throw new Exception("FAIL "+name);results.Add("PASS: "+name);}
 // The last field is the SHA-256 of the manifest serialized with the same options Fixture uses to
 // send it.
 var item=new RemoteItem("folder","Ordner",900000,true,2,Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(fixture.Manifest,FolderRules.Json))));bool failed=false;try{await new DownloadJournal(data,receive).Download(http,"peer",item);}catch(IOException){failed=true;}
 // With reads of at most 32768 bytes, four reads reach 131072 and the fifth throws, so exactly
 // that prefix survives.
 Check(failed&&!Directory.Exists(Path.Combine(receive,"Ordner")),"Interrupted folder remains unpublished and its partial bytes are preserved");var part=Directory.GetFiles(receive,"daten.bin",SearchOption.AllDirectories).Single();Check(new FileInfo(part).Length==131072,"Only received prefix is stored after simulated WLAN failure");
 // Resumed keeps the largest Range start seen, so 131072 shows the retry continued from the stored
 // prefix instead of restarting.
 fixture.Broken=false;var target=await new DownloadJournal(data,receive).Download(http,"peer",item);Check(fixture.Resumed==131072,"A new client resumes with HTTP Range at persisted byte offset");Check(SHA256.HashData(File.ReadAllBytes(Path.Combine(target,"Unterordner","daten.bin"))).SequenceEqual(SHA256.HashData(fixture.Bytes)),"Resumed folder file matches SHA-256 of original");Check(Directory.Exists(Path.Combine(target,"Unterordner","Leer"))&&new FileInfo(Path.Combine(target,"leer.txt")).Length==0,"Resume preserves empty directories and zero-byte files");
 // Calls is captured first, so any handler request on a repeat, even for the manifest, fails the
 // check.
 var before=fixture.Calls;var repeated=await new DownloadJournal(data,receive).Download(http,"peer",item);Check(target==repeated&&fixture.Calls==before&&!Directory.Exists(target+" (1)"),"Repeating a completed download does not download or create a numbered duplicate");
 // Forcing Phase to committing imitates a crash after the final rename; recovery must make no
 // handler calls.
 var journal=Directory.GetFiles(data,"*.json").Single();var j=JsonSerializer.Deserialize<DownloadJournal.Job>(File.ReadAllText(journal),FolderRules.Json)!;File.WriteAllText(journal,JsonSerializer.Serialize(j with{Phase="committing"},FolderRules.Json));var recovered=await new DownloadJournal(data,receive).Download(http,"peer",item);Check(recovered==target&&fixture.Calls==before,"Crash after final rename recovers without another download or copy");
 // With IgnoreRange, Fixture answers 200 with the full body, and Fetch must throw while leaving
 // the 12345 bytes untouched.
 var single=Path.Combine(root,"range-part.bin");File.WriteAllBytes(single,fixture.Bytes.AsSpan()[..12345].ToArray());fixture.IgnoreRange=true;bool rejected=false;try{await DownloadJournal.Fetch(http,"/v1/files/test",single,fixture.Bytes.Length,default);}catch(IOException){rejected=true;}Check(rejected&&new FileInfo(single).Length==12345,"A server ignoring Range cannot corrupt or replace a partial download");fixture.IgnoreRange=false;await DownloadJournal.Fetch(http,"/v1/files/test",single,fixture.Bytes.Length,default);Check(File.ReadAllBytes(single).SequenceEqual(fixture.Bytes),"Individual files also resume byte-exactly");
 var concurrent=await Task.WhenAll(new DownloadJournal(data,receive).Download(http,"peer",item),new DownloadJournal(data,receive).Download(http,"peer",item));Check(concurrent.All(p=>p==target),"Concurrent repeated requests share one completed destination");
 }
 /// <summary>
 /// Requests ending in the 32-'b' id get an empty body and never break. A nonzero offset gives 206
 /// with a Content-Range, and Content-Length is always the remaining byte count.
 /// </summary>
 sealed class Fixture:HttpMessageHandler{public readonly byte[] Bytes=RandomNumberGenerator.GetBytes(900_000);public bool Broken=true,IgnoreRange;public int Calls;public long Resumed;public FolderManifest Manifest=new("Ordner",new[]{"Unterordner","Unterordner/Leer"},new[]{new FolderFile(new string('a',32),"Unterordner/daten.bin",900_000,0),new FolderFile(new string('b',32),"leer.txt",0,0)});protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken ct){Calls++;if(request.RequestUri!.AbsolutePath=="/v1/folders/folder"){return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK){Content=new StringContent(JsonSerializer.Serialize(Manifest,FolderRules.Json))});}bool empty=request.RequestUri.AbsolutePath.EndsWith(new string('b',32));var data=empty?Array.Empty<byte>():Bytes;var requestedOffset=request.Headers.Range?.Ranges.First().From;Resumed=Math.Max(Resumed,requestedOffset??0);long offset=IgnoreRange?0:requestedOffset??0;var response=new HttpResponseMessage(offset>0?HttpStatusCode.PartialContent:HttpStatusCode.OK){Content=new StreamContent(new BrokenStream(data,(int)offset,Broken && !empty))};response.Content.Headers.ContentLength=data.Length-offset;if(offset>0)response.Content.Headers.ContentRange=new(offset,data.Length-1,data.Length);return Task.FromResult(response);} }
 /// <summary>
 /// Read counts bytes from start, not from offset zero of the array.
 /// </summary>
 sealed class BrokenStream(byte[] bytes,int start,bool broken):MemoryStream(bytes,start,bytes.Length-start,false){int read;public override Task<int> ReadAsync(byte[] buffer,int offset,int size,CancellationToken ct){if(broken&&read>=131_072)throw new IOException("Simulierter WLAN-Abbruch");int count=base.Read(buffer,offset,Math.Min(size,32_768));read+=count;return Task.FromResult(count);}}
}
