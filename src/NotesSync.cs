/*
 * Defines the note record exchanged between devices, plus request and response shapes that each
 * carry a version, a string-to-string map named Known and the changed notes.
 */
using System.Text.Json;
namespace DirektDrop;
public sealed class Note{
 public string Id{get;set;}="";
 public string Title{get;set;}="";
 public string Text{get;set;}="";
 public long Clock{get;set;}
 public string Device{get;set;}="";
 public List<string> Ancestors{get;set;}=[];
 public bool Deleted{get;set;}
 public long DeleteClock{get;set;}
 public string DeleteDevice{get;set;}="";
 public string Stamp=>Clock+"@"+Device;
 /// <summary>
 /// Ancestors are sorted ordinally, so copies listing the same ancestors in a different order
 /// produce equal signatures.
 /// </summary>
 public string Signature=>Stamp+"/"+DeleteClock+"@"+DeleteDevice+"/"+string.Join(",",Ancestors.Order(StringComparer.Ordinal));
 /// <summary>
 /// Ancestors gets a new list, so later changes to the copy's list leave the original unchanged.
 /// </summary>
 public Note Copy()=>new(){Id=Id,Title=Title,Text=Text,Clock=Clock,Device=Device,Ancestors=Ancestors.ToList(),Deleted=Deleted,DeleteClock=DeleteClock,DeleteDevice=DeleteDevice};
}
public sealed record NotesRequest(int Version,Dictionary<string,string> Known,Note[] Changes);
public sealed record NotesResponse(int Version,Dictionary<string,string> Known,Note[] Changes);
