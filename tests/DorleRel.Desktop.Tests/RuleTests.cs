/*
 * Tests the rules the jobs rely on, mostly by driving the real MainForm on the UI thread. Private
 * fields are read and set by reflection, so the results list and the queue state can be seeded and
 * inspected without the service. The cron cases are checked both ways: built and described from
 * form inputs, then parsed back and rebuilt.
 */
namespace DorleRel.Desktop.Tests;

/// <summary>As regras de que os trabalhos dependem: agenda, filtros de resultados, .env e recusas da fila.</summary>
public class RuleTests
{
    /// <summary>
    /// The cron puts the minute before the hour, so daily 07:05 becomes "05 07 * * *". Interval in
    /// hours fixes the minute at 0.
    /// </summary>
    [Theory]
    [InlineData("daily", "07:05", "", 1, 5, "minutes", "05 07 * * *", "Todos os dias às 07:05")]
    [InlineData("weekly", "18:00", "0,6", 1, 5, "minutes", "00 18 * * 0,6", "Toda semana (Dom, Sáb) às 18:00")]
    [InlineData("monthly", "23:59", "", 31, 5, "minutes", "59 23 31 * *", "Todo dia 31 às 23:59")]
    [InlineData("interval", "00:00", "", 1, 15, "minutes", "*/15 * * * *", "A cada 15 minutos")]
    [InlineData("interval", "00:00", "", 1, 2, "hours", "0 */2 * * *", "A cada 2 horas")]
    public void CronBuildsDescribesAndParsesBack(string frequency, string time, string days, int day, int interval, string unit, string cron, string description)
    {
        // RemoveEmptyEntries turns an empty string into an empty list, and "0,6" into ["0","6"].
        var dayList = days.Split([','], StringSplitOptions.RemoveEmptyEntries).ToList();
        Assert.Equal(cron, ScheduleHelper.BuildCron(frequency, time, dayList, day, interval, unit));
        Assert.Equal(description, ScheduleHelper.Describe(frequency, time, dayList, day, interval, unit));

        // Only the type is compared field by field. The rest of the round trip is proved by
        // rebuilding the same cron from the parsed values.
        ScheduleHelper.ParseCron(cron, out var tipo, out var hora, out var dias, out var dia, out var intervalo, out var unidade);
        Assert.Equal(frequency, tipo);
        Assert.Equal(cron, ScheduleHelper.BuildCron(tipo, hora, dias, dia, intervalo, unidade));
    }

    [Fact]
    public void CronOtherTextReadsAsDailyAtMidnight()
    {
        // "@reboot" is not a five-field expression, so parsing falls back to daily at midnight.
        ScheduleHelper.ParseCron("@reboot", out var tipo, out var hora, out _, out _, out _, out _);
        Assert.Equal(("daily", "00:00"), (tipo, hora));
    }

    [Fact]
    public void ResultFiltersMatchCnpjWithOrWithoutMaskAndStatus()
    {
        var form = Ui.Run(() => new MainForm());
        form.Set("_results", new List<QueryResult>
        {
            new() { QueryId = "a", Success = true, Cnpj = "12.345.678/0001-90", RazaoSocial = "Centro" },
            new() { QueryId = "b", Success = false, Cnpj = "98765432000110", RazaoSocial = "Norte" },
        });
        var filters = form.Get<Control[]>("_resultFilters");
        // Every call clears all filters first, so the cases never combine. Sub-item 4 holds the
        // razão social.
        List<string> Shown(int column, string text) => Ui.Run(() =>
        {
            form.CallHere("ClearResultFilters");
            if (filters[column] is ComboBox combo) combo.SelectedItem = text; else filters[column].Text = text;
            return form.Get<ListView>("_resultsList").Items.Cast<ListViewItem>().Select(i => i.SubItems[4].Text).ToList();
        });

        // Column 5 filters CNPJ: masked and unmasked input match either stored form, and so does a
        // masked fragment.
        Assert.Equal(["Centro"], Shown(5, "12345678000190"));
        Assert.Equal(["Norte"], Shown(5, "98.765.432/0001-10"));
        Assert.Equal(["Centro"], Shown(5, "345.678"));
        Assert.Empty(Shown(5, "555"));
        Assert.Equal(["Centro"], Shown(2, "Sucesso"));
        Assert.Equal(["Norte"], Shown(2, "Erro"));
        Assert.Equal(["Centro"], Shown(4, "cen"));
        // The count reflects the last filter ("cen"): one of the two results shown.
        Assert.Equal("Mostrando 1 de 2 execução(ões)", form.Get<Label>("_resultsCount").Text);
        Ui.Run(form.Dispose);
    }

    [Fact]
    public void WritePortKeepsTheOtherLines()
    {
        // This edits the .env beside the test binaries. The finally block restores its content.
        var env = Path.Combine(AppContext.BaseDirectory, ".env");
        var original = File.ReadAllText(env);
        try
        {
            // "TOKEN=a=b" checks that a value containing '=' and the comment line survive
            // untouched.
            File.WriteAllLines(env, ["# serviço", "TOKEN=a=b", "PORT=8080", "UPDATE_URL=http://localhost:9/"]);
            EnvHelper.WritePort("8085");
            Assert.Equal(["# serviço", "TOKEN=a=b", "PORT=8085", "UPDATE_URL=http://localhost:9/"], File.ReadAllLines(env));
            Assert.Equal("8085", EnvHelper.ReadPort("1"));

            // When there is no PORT line, WritePort appends one.
            File.WriteAllLines(env, ["TOKEN=x"]);
            EnvHelper.WritePort("8081");
            Assert.Equal(["TOKEN=x", "PORT=8081"], File.ReadAllLines(env));
        }
        finally { File.WriteAllText(env, original); }
    }

    [Fact]
    public void QueueRefusesWithoutMarkedQueryOrDatabase()
    {
        using var app = new App().Unlocked();
        app.Api.CreateQueryAsync(new QueryConfig { Name = "Fila", Sql = "SELECT 1", Schedule = "0 08 * * *" }).Wait();
        app.Form.Await("LoadAdvancedAsync");
        app.Form.Await("RunQueueAsync");
        Assert.Equal("Marque ao menos uma consulta na lista.", app.Message);

        // Marking every query moves the refusal on to the missing database.
        Ui.Run(() => app.Form.Get<CheckToggle>("_qSelectAll").CallHere("OnClick", EventArgs.Empty));
        app.Form.Await("RunQueueAsync");
        Assert.Equal("Selecione ao menos um banco em \"Executar no(s) banco(s)\".", app.Message);
        // Neither refusal left anything in the queue state.
        Assert.Empty(app.Form.Get<Dictionary<string, string?>>("_queueState"));
    }
}
