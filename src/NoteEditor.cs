/*
 * Edits one note's title and body and saves them through NotesStore.Save, whose returned note
 * replaces basis as the starting point for the next save. Each edit marks the note dirty and
 * restarts a 1.2-second timer. On tick, Save runs the store call on a background thread with a
 * snapshot of the text, and the saving flag stops saves from overlapping. Closing is refused while
 * a save runs; otherwise pending edits are saved synchronously, and a failed save cancels the
 * close.
 */
using System.Drawing;
using System.Windows.Forms;
namespace DirektDrop;
internal sealed class NoteEditor:Form{
 readonly NotesStore store; Note basis; bool dirty,saving;
 readonly TextBox title=new();readonly RichTextBox body=new();readonly Label status=new();readonly System.Windows.Forms.Timer timer=new(){Interval=1200};
 public NoteEditor(NotesStore store,Note note){this.store=store;basis=note;Text="Notiz · DirektDrop";Width=850;Height=740;MinimumSize=new(500,450);StartPosition=FormStartPosition.CenterScreen;BackColor=Color.FromArgb(17,27,37);ForeColor=Color.WhiteSmoke;Font=new("Segoe UI",11);var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new(18),RowCount=3,ColumnCount=1};root.RowStyles.Add(new(SizeType.Absolute,45));root.RowStyles.Add(new(SizeType.Percent,100));root.RowStyles.Add(new(SizeType.Absolute,32));Controls.Add(root);
 title.Text=note?.Title??"";title.PlaceholderText="Titel";title.MaxLength=200;title.Dock=DockStyle.Fill;title.Font=new("Segoe UI",14);
 body.Text=note?.Text??"";body.Dock=DockStyle.Fill;body.MaxLength=NotesStore.MaxTextBytes;body.DetectUrls=false;body.AcceptsTab=true;body.WordWrap=true;body.BorderStyle=BorderStyle.None;body.BackColor=Color.FromArgb(29,43,56);body.ForeColor=Color.WhiteSmoke;body.Font=new("Consolas",11);
 root.Controls.Add(title,0,0);root.Controls.Add(body,0,1);root.Controls.Add(status,0,2);status.Dock=DockStyle.Fill;status.Text="Wird automatisch lokal gespeichert und bei Verbindung abgeglichen.";
 // The handlers are attached only after the initial text is set, so loading the note does not mark
 // it dirty.
 title.TextChanged+=Changed;body.TextChanged+=Changed;timer.Tick+=async(_,_)=>{timer.Stop();await Save();};
 FormClosing+=(_,e)=>{timer.Stop();if(saving){e.Cancel=true;status.Text="Bitte Speichern kurz abwarten.";return;}if(dirty)try{SaveNow();}catch(Exception ex){e.Cancel=true;MessageBox.Show(ex.Message,"Notiz nicht gespeichert");}};
 FormClosed+=(_,_)=>timer.Dispose();
}
 void SaveNow(){basis=store.Save(basis,title.Text,body.Text);dirty=false;status.Text="Lokal gespeichert · "+body.TextLength.ToString("N0")+" Zeichen";}
 /// <summary>
 /// The title and body are captured before the await, and dirty is then recomputed against that
 /// snapshot. If the user types while the save runs, dirty stays true and the finally block
 /// restarts the timer for another save.
 /// </summary>
 async Task Save(){if(!dirty||saving)return;saving=true;string t=title.Text,b=body.Text;var old=basis;try{basis=await Task.Run(()=>store.Save(old,t,b));dirty=title.Text!=t||body.Text!=b;status.Text=dirty?"Weitere Änderung wird gespeichert …":"Lokal gespeichert · "+b.Length.ToString("N0")+" Zeichen";}
 catch(Exception ex){status.Text="Nicht gespeichert: "+ex.Message;}finally{saving=false;if(dirty){timer.Stop();timer.Start();}}}
 /// <summary>
 /// Stopping and then starting the timer resets the countdown, so a save happens only after 1.2
 /// seconds without edits.
 /// </summary>
 void Changed(object? s,EventArgs e){dirty=true;status.Text="Ungespeicherte Änderung …";timer.Stop();timer.Start();}
}
