namespace DorleRel.Desktop;

/// <summary>Espaço vazio entre blocos empilhados.</summary>
public sealed class Spacer : Control
{
    public Spacer(int height)
    {
        Dock = DockStyle.Top;
        Height = height;
        TabStop = false;
    }
}
