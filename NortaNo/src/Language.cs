/*
 * Translates UI text among French, German and English using a table embedded in the assembly, and
 * applies the chosen language to the process cultures; T and F read the column that Current
 * selects.
 */
namespace NortaNo;
public static class Language
{
 public static string Current{get;private set;}="fr";
 static readonly List<string[]>Rows=Read();
 static List<string[]>Read(){using var s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("NortaNo.Assets.strings.tsv")!;using var r=new StreamReader(s);
  // Keeps lines of four '|'-separated cells: key, French, German and English. Rows with longer
  // keys are tried first.
  return r.ReadToEnd().Split('\n',StringSplitOptions.RemoveEmptyEntries).Select(x=>x.TrimEnd('\r').Replace("\\n","\n").Split('|')).Where(x=>x.Length==4).OrderByDescending(x=>x[0].Length).ToList();}
 public static void Initialize(string[] args)
 {
  // A --lang= argument overrides the stored registry value, and both fall back to French; startup
  // does not write the value back.
  var stored=args.FirstOrDefault(x=>x.StartsWith("--lang="))?.Substring(7);
  if(stored==null){using var key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\PeldeVik\Attack");stored=key?.GetValue("Language") as string;}
  Set(stored??"fr",false);
 }
 public static void Set(string value,bool persist=true)
 {
  Current=value is "fr" or "de" or "en"?value:"fr";
  var c=System.Globalization.CultureInfo.GetCultureInfo(Current=="en"?"en-GB":Current=="de"?"de-DE":"fr-FR");
  System.Globalization.CultureInfo.CurrentUICulture=System.Globalization.CultureInfo.CurrentCulture=System.Globalization.CultureInfo.DefaultThreadCurrentUICulture=System.Globalization.CultureInfo.DefaultThreadCurrentCulture=c;
  if(persist){using var key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\PeldeVik\Attack");key.SetValue("Language",Current);}
 }
 public static string T(string text)
 {
  // Text equal to any cell of a row, in any language, returns that row's cell for the current
  // language.
  int c=Current=="de"?2:Current=="en"?3:1;foreach(var r in Rows)if(r.Contains(text))return r[c];
  // Template cells become patterns with {0} as a wildcard, and the captured part is reinserted
  // into the translated template.
  foreach(var r in Rows.Where(r=>r[0].Contains("{0}")))foreach(var k in r.Distinct()){var p="^"+System.Text.RegularExpressions.Regex.Escape(k).Replace(@"\{0}","(?<value>.+)")+"$";var m=System.Text.RegularExpressions.Regex.Match(text,p);if(m.Success)return string.Format(r[c],m.Groups["value"].Value);}
  // Otherwise, a known text longer than 8 characters at the start or end is replaced, and
  // unmatched text comes back unchanged.
  foreach(var r in Rows)foreach(var key in r.Distinct())if(key.Length>8&&text.StartsWith(key,StringComparison.Ordinal))return r[c]+TEnd(text.Substring(key.Length),c);
  return TEnd(text,c);
 }
 static string TEnd(string text,int col){foreach(var r in Rows)foreach(var k in r.Distinct())if(k.Length>8&&text.EndsWith(k,StringComparison.Ordinal))return text[..^k.Length]+r[col];return text;}
 public static string F(string key,params object[] args)=>string.Format(System.Globalization.CultureInfo.CurrentCulture,T(key),args);
 public static int ResourceCount=>Rows.Count;
}
