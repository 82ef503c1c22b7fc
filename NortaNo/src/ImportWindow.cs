/*
 * Loads every sheet of a spreadsheet or CSV file as rows of display text, lets the user map
 * columns to participant fields, and turns the rows below a chosen header row into Person records.
 * All sheets are read up front. Choosing a sheet or header row rebuilds the column choices,
 * guesses mappings and refreshes a preview. OK or TestImport validates the result and publishes it
 * in Imported only when every check passes.
 */
using System.Data;
using ExcelDataReader;
namespace NortaNo;
public class ImportWindow:Form
{
 readonly List<(string Name,List<string[]> Rows)> sheets=new();
 readonly ComboBox sheet=new(){Left=12,Top=12,Width=260,DropDownStyle=ComboBoxStyle.DropDownList};
 readonly NumericUpDown header=new(){Left=450,Top=12,Width=60,Minimum=1,Maximum=100,Value=1};
 readonly FlowLayoutPanel maps=new(){Left=12,Top=50,Width=760,Height=160};
 readonly DataGridView preview=new(){Left=12,Top=225,Width=760,Height=250,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false};
 /// <summary>
 /// Order matters: each entry gets the selector at the same position in selectors, and the code
 /// reads the first three as number, name and category and the first six by position.
 /// </summary>
 readonly string[] fields=["Number","Name","Category","Vehicle","Club","BirthYear","LapTime1","TotalLap"];
 readonly List<ComboBox> selectors=[];
 public List<Person> Imported{get;private set;}=[];
 public ImportWindow(string path)
 {
  // Every sheet is read as text as the sheet shows it, so a start number "001" stays "001"; a CSV
  // file is one sheet whose separator is detected.
  using(var stream=File.Open(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite))
  using(var reader=Path.GetExtension(path).Equals(".csv",StringComparison.OrdinalIgnoreCase)?ExcelReaderFactory.CreateCsvReader(stream):ExcelReaderFactory.CreateReader(stream))
   do{var rows=new List<string[]>();while(reader.Read())rows.Add(Enumerable.Range(0,reader.FieldCount).Select(i=>Cell(reader,i)).ToArray());sheets.Add((string.IsNullOrEmpty(reader.Name)?Path.GetFileNameWithoutExtension(path):reader.Name,rows));}while(reader.NextResult());
  Text=Language.T("Importer Excel / Excel importieren");Width=800;Height=580;StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;MinimizeBox=MaximizeBox=false;
  foreach(var field in fields){var selector=new ComboBox{Width=160,DropDownStyle=ComboBoxStyle.DropDownList};var cell=new FlowLayoutPanel{Width=180,Height=70,FlowDirection=FlowDirection.TopDown,WrapContents=false};cell.Controls.AddRange([new Label{Text=field,AutoSize=true},selector]);maps.Controls.Add(cell);selectors.Add(selector);}
  var ok=new Button{Text="Valider / OK",Left=560,Top=490,Width=100};var cancel=new Button{Text="Annuler",Left=672,Top=490,Width=100,DialogResult=DialogResult.Cancel};
  Controls.AddRange([sheet,new Label{Text="Ligne d’en-tête",Left=300,Top=15,AutoSize=true},header,maps,preview,ok,cancel]);AcceptButton=ok;CancelButton=cancel;
  sheet.SelectedIndexChanged+=SheetChanged;header.ValueChanged+=HeaderChanged;ok.Click+=OkClick;
  sheet.Items.AddRange(sheets.Select(x=>x.Name).ToArray());Appearance.Apply(this);
  // Selecting the first sheet maps the columns by their header names.
  if(sheets.Count>0)sheet.SelectedIndex=0;
 }
 /// <summary>
 /// A cell's text with the sheet's number format, e.g. 1 formatted "000" gives "001".
 /// </summary>
 static string Cell(IExcelDataReader reader,int i){var value=reader.GetValue(i);if(value is null)return "";var format=reader.GetNumberFormatString(i);return format is null||value is string?Convert.ToString(value,System.Globalization.CultureInfo.InvariantCulture)??"":new ExcelNumberFormat.NumberFormat(format).Format(value,System.Globalization.CultureInfo.InvariantCulture);}
 void RefreshSheet()
 {
  if(sheet.SelectedIndex<0)return;
  var rows=sheets[sheet.SelectedIndex].Rows;
  // The header spinner is 1-based. A header row past the end of the sheet leaves the selectors and
  // preview as they were.
  var wanted=(int)header.Value-1;if(wanted>=rows.Count)return;
  var h=rows[wanted];
  // Entry 0 means ignore, so entry k stands for column k-1; a header "Nr", "Name" gives the
  // entries ignore, "1: Nr" and "2: Name".
  foreach(var s in selectors){s.Items.Clear();s.Items.Add(Language.T("— Ignorer —"));s.Items.AddRange(h.Select((v,i)=>$"{i+1}: {v}").ToArray());s.SelectedIndex=0;}
  string[][] aliases=[["nummer","number","numéro","startnr","startnummer","bib"],["name","nom","fahrer"],["klasse","category","categorie","catégorie"],["vehicle","fahrzeug","véhicule","vehicule","kart"],["club","ortsclub","verein"],["jahrgang","birthyear","année"]];
  // Only the first six fields are guessed. A header cell matches when, trimmed and lower-cased, it
  // equals an alias, and the leftmost match wins.
  for(int i=0;i<6;i++){int x=Array.FindIndex(h,c=>aliases[i].Contains(c.Trim().ToLowerInvariant()));if(x>=0)selectors[i].SelectedIndex=x+1;}
  var table=new DataTable();
  // The column-number prefix keeps column names unique when two header cells share the same text.
  for(int i=0;i<h.Length;i++)table.Columns.Add($"{i+1}: {h[i]}");
  foreach(var r in rows.Skip(wanted+1).Take(100))table.Rows.Add(Enumerable.Range(0,h.Length).Select(i=>(object)(i<r.Length?r[i]:"")).ToArray());
  preview.DataSource=table;
 }
 void ReadSelection()
 {
  if(selectors.Take(3).Any(c=>c.SelectedIndex<=0))throw new InvalidDataException("Associer numéro, nom et catégorie / Nummer, Name und Klasse zuordnen.");
  var indexes=selectors.Where(c=>c.SelectedIndex>0).Select(c=>c.SelectedIndex).ToList();
  if(indexes.Distinct().Count()!=indexes.Count)throw new InvalidDataException("Une colonne ne peut pas servir deux fois.");
  var result=new List<Person>();var line=(int)header.Value;
  foreach(var row in sheets[sheet.SelectedIndex].Rows.Skip(line))
  {
   // Maps a field position to its selected column; an ignored field or a row too short for that
   // column gives an empty string.
   string V(int o){var i=selectors[o].SelectedIndex-1;return i<0||i>=row.Length?"":row[i].Trim();}
   line++;if(row.All(string.IsNullOrWhiteSpace))continue;
   if(new[]{V(0),V(1),V(2)}.Any(string.IsNullOrWhiteSpace))throw new InvalidDataException(Language.F("Ligne {0} : numéro, nom ou catégorie manquant.",line));
   var person=new Person{Number=V(0),Name=V(1),Category=V(2),Vehicle=V(3),Club=V(4),BirthYear=V(5)};
   var headerCells=sheets[sheet.SelectedIndex].Rows[(int)header.Value-1];
   var live=LiveModel.Columns["TotalLap"].ToHashSet(StringComparer.OrdinalIgnoreCase);
   // Extra values are taken by header text rather than by selectors. A header cell that matches a
   // live-column name for TotalLap, ignoring case, copies the row's non-blank cell into LiveFields
   // under the trimmed header.
   for(int i=0;i<Math.Min(headerCells.Length,row.Length);i++){var key=headerCells[i].Trim();if(live.Contains(key)&&!string.IsNullOrWhiteSpace(row[i]))person.LiveFields[key]=row[i].Trim();}
   result.Add(person);
  }
  if(result.Count==0)throw new InvalidDataException("Aucun participant.");
  // Rows that agree on number, name, category and vehicle are rejected, and so is an empty import;
  // Imported changes only after all checks pass.
  if(result.GroupBy(p=>(p.Number,p.Name,p.Category,p.Vehicle)).Any(g=>g.Count()>1))throw new InvalidDataException("Lignes identiques détectées : corriger les doublons Excel.");
  Imported=result;
 }
 public List<Person>TestImport(){ReadSelection();return Imported;}
 void SheetChanged(object? sender,EventArgs e){RefreshSheet();}
 void HeaderChanged(object? sender,EventArgs e){RefreshSheet();}
 void OkClick(object? sender,EventArgs e)
 {
  // A failed validation shows its message and keeps the dialog open with the user's choices.
  try{ReadSelection();DialogResult=DialogResult.OK;Close();}
  catch(Exception ex){Dialogs.Show(ex.Message,"PELDEVIK ATTACK",MessageBoxButtons.OK);}
 }
}
