namespace NortaNo;

/// <summary>The product name shown beside the wordmark.</summary>
public class AttackBrand : Label
{
    public AttackBrand()
    {
        Text = "PELDEVIK ATTACK"; AutoSize = true; BackColor = Color.Transparent; ForeColor = Appearance.Gold;
        Font = new Font("Segoe UI", 17, FontStyle.Bold);
    }
}
