/*
 * Runs an end-to-end check of the client against a remote peer: it imports a link, downloads a
 * folder twice, uploads a folder and syncs a note. Each passing step appends a line to the report.
 * The report is written to results.txt under the test root on both success and failure, and the
 * return value is 0 or 1. Hex SHA-256 values of the downloaded files and the uploaded file are
 * also written next to it.
 */
using System.Security.Cryptography;using System.Text.Json;
namespace DirektDrop;
internal static class PeerClientTest{
/// <summary>
/// A missing --test-root fails before the try block and writes no report, while a missing --link
/// throws inside it and is reported. The second Download must return the same path, and the hash
/// map keys use forward slashes relative to the target.
/// </summary>
public static async Task<int> Run(string[] args){string root=Arg("--test-root",args)!;Directory.CreateDirectory(root);var report=new List<string>();try{string profile=Path.Combine(root,"profile"),received=Path.Combine(root,"received");using var client=new DeckClient(profile,received,null);client.ImportLink(File.ReadAllText(Arg("--link",args)!));var items=await client.Catalog();var folder=items.First(i=>i.Folder);var target=await client.Download(folder);report.Add("PASS: Windows client downloads folder from Linux server");if(!Directory.Exists(Path.Combine(target,"Unterordner","Leer")))throw new IOException("Leere Unterordner fehlen");if(await client.Download(folder)!=target)throw new IOException("Doppelter Zielordner");report.Add("PASS: Windows repeat uses same completed destination");File.WriteAllText(Path.Combine(root,"download-hashes.json"),JsonSerializer.Serialize(Directory.GetFiles(target,"*",SearchOption.AllDirectories).ToDictionary(p=>Path.GetRelativePath(target,p).Replace('\\','/'),p=>Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(p))))));
string send=Path.Combine(root,"Vom Windows-Client");Directory.CreateDirectory(Path.Combine(send,"Leer"));File.WriteAllBytes(Path.Combine(send,"Zurück.bin"),RandomNumberGenerator.GetBytes(150000));await client.Send(send,null,CancellationToken.None);report.Add("PASS: Windows client uploads whole folder to Linux server");File.WriteAllText(Path.Combine(root,"upload-sha.txt"),Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(send,"Zurück.bin")))));
client.Notes.Save(null,"Windows zu Linux","Gemeinsame Notiz über die Linux-Freigabe");await client.SyncNotes();report.Add("PASS: Windows notes synchronize with Linux host");File.WriteAllLines(Path.Combine(root,"results.txt"),report);return 0;}catch(Exception ex){report.Add(ex.ToString());File.WriteAllLines(Path.Combine(root,"results.txt"),report);return 1;}}
/// <summary>
/// Returns the value after flag n, or null if the flag is absent or comes last; if the flag
/// repeats, the first one wins.
/// </summary>
static string? Arg(string n,string[] a){int i=Array.IndexOf(a,n);return i>=0&&i+1<a.Length?a[i+1]:null;}
}
