/*
 * Builds the fixed 23-byte frame sent to the ALGE D-LINE board at 9600 baud. Frame maps one
 * DisplayContent onto six digit positions and two separator positions, and a status marker picks
 * the frame header.
 */
using System.Text.RegularExpressions;

namespace NortaNo;

public static class DLineDisplayProtocol
{
    public const string Model="ALGE D-LINE",Setup="D-LINE : 6 chiffres, mode étendu SE E9 (ancien A1=42), adresse Ad 00 (A3=00), temporisation t0=00 (A2=00).\n\nChiffres 1 à 6 : octets 12, 13, 15, 16, 18, 19.\nSéparateurs après chiffres 1 à 5 : 00, 14, 00, 17, 00.\n\nAnciens paramètres : A5=12, A6=00, A7=13, A8=14, A9=15, B0=00, B1=16, B2=17, B3=18, B4=00, B5=19.\n\nLiaison série : 9600 bauds, 8N1, sans contrôle de flux.";
    public const int BaudRate=9600;
    public static byte[] Frame(DisplayContent content)
    {
        // Starts from 23 spaces; byte 3 is '.' only for "En piste" and 'C' otherwise, and byte 22
        // is the closing carriage return.
        byte[] frame=Enumerable.Repeat((byte)' ',23).ToArray();frame[3]=content.Status=="En piste"?(byte)'.':(byte)'C';frame[8]=frame[9]=(byte)'0';frame[10]=(byte)':';frame[22]=(byte)'\r';
        // Matches "m:ss.cc" or "ss.cc", e.g. "1:23.45" gives "01"+"23"+"45" = "012345" with ':'
        // and '.' separators.
        Match match=Regex.Match(content.Text,@"^(?:(\d{1,2}):)?(\d{2})\.(\d{2})$");
	char hours=' ',decimals=' ';
	// Live runs and net times use the ALGE time form; everything else stays numeric.
        string digits;if((content.Status is"En piste"or"Temps net")&&match.Success){digits=(match.Groups[1].Success?match.Groups[1].Value.PadLeft(2,'0'):"  ")+match.Groups[2].Value+match.Groups[3].Value;hours=match.Groups[1].Success?':':' ';decimals='.';}
        else digits=content.Text.Length<=6&&content.Text.All(c=>c>='0'&&c<='9')?content.Text.PadLeft(6):"------";
        // Places the six digit characters around positions 13 and 16, which hold the separators.
        int[] indexes={11,12,14,15,17,18};for(int index=0;index<6;index++)frame[indexes[index]]=(byte)digits[index];
        frame[13]=(byte)hours;frame[16]=(byte)decimals;return frame;
    }
}
