/*
 * Empty 800×450 main window whose component container is disposed along with the form.
 */
namespace NortaNo;

public class Form1 : Form
{
    private System.ComponentModel.IContainer? components;

    public Form1()
    {
        InitializeComponent();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(800, 450);
        Text = "Form1";
    }
}
