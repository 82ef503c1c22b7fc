/*
 * Tests the import window on a two-sheet workbook and on a temporary CSV, driving it through its
 * sheet selector and TestImport, and checks either the people it yields or the refusal it raises.
 */
using static NortaNo.Tests.Support;

namespace NortaNo.Tests;

public class ImportTests
{
    [Fact]
    public void SecondSheetOfAnXlsxIsMappedByItsHeaders()
    {
        using var window = new ImportWindow(Path.Combine(Bin, "data", "participants.xlsx"));
        var sheet = Field<ComboBox>(window, "sheet");
        Assert.Equal(["Notes", "Inscriptions"], sheet.Items.Cast<string>());
        // Index 1 picks the second sheet, Inscriptions, so the Notes sheet is skipped.
        sheet.SelectedIndex = 1;
        var people = window.TestImport();
        Assert.Equal(["007", "012"], people.Select(p => p.Number));
        Assert.Equal(("Alpha Fahrer", "K1", "MSC Nord"), (people[0].Name, people[0].Category, people[0].Club));
        Assert.Equal("DE", people[0].LiveFields["Nationalite"]);
    }

    [Fact]
    public void RowWithoutANameIsRefusedWithItsSheetRow()
    {
        var csv = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
        File.WriteAllText(csv, "Nummer;Name;Klasse\n1;Alpha;K1\n2;;K1\n");
        using var window = new ImportWindow(csv);
        var refusal = Assert.Throws<InvalidDataException>(() => window.TestImport());
        // The header counts as row 1, so the second data row, the one with an empty name, is
        // reported as row 3.
        Assert.Equal("Ligne 3 : numéro, nom ou catégorie manquant.", refusal.Message);
        Assert.Empty(window.Imported);
        File.Delete(csv);
    }
}
