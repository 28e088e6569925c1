namespace DorleRel.Desktop;

/// <summary>Série de um gráfico: nome na legenda e cor.</summary>
public sealed record ChartSeries(string Name, Color Color);
