/*
 * Converts between a form's schedule choices (frequency, time, weekdays, day of month, interval
 * and unit) and cron text, and describes those choices in Portuguese. BuildCron and Describe take
 * the same inputs. ParseCron only recognises the shapes BuildCron writes and otherwise keeps its
 * preset defaults.
 */
namespace DorleRel.Desktop.Services;

/// <summary>Agendamento do formulário de consultas em cron de 5 campos (min hora dia mês dia-da-semana).</summary>
public static class ScheduleHelper
{
    /// <summary>
    /// Index 0 is Sunday, the same numbering cron uses for weekdays.
    /// </summary>
    private static readonly string[] DayNames = ["Dom", "Seg", "Ter", "Qua", "Qui", "Sex", "Sáb"];

    public static string BuildCron(string frequency, string time, List<string> days, int dayOfMonth, int interval, string unit)
    {
        var (h, m) = ParseTime(time);
        return frequency switch
        {
            "weekly" => $"{m:00} {h:00} * * {(days.Count > 0 ? string.Join(",", days) : "*")}",
            "monthly" => $"{m:00} {h:00} {dayOfMonth} * *",
            "interval" => unit == "hours" ? $"0 */{interval} * * *" : $"*/{interval} * * * *",
            _ => $"{m:00} {h:00} * * *"
        };
    }

    public static string Describe(string frequency, string time, List<string> days, int dayOfMonth, int interval, string unit)
    {
        var (h, m) = ParseTime(time);
        var at = $" às {h:00}:{m:00}";
        // Numeric days map to names modulo 7 with negatives wrapped, so 0 and 7 both give Dom and
        // -1 gives Sáb; non-numeric entries are shown as given.
        var names = days.Select(d => int.TryParse(d, out var i) ? DayNames[((i % 7) + 7) % 7] : d).ToList();
        return frequency switch
        {
            "weekly" => names.Count > 0 ? $"Toda semana ({string.Join(", ", names)}){at}" : "Todos os dias" + at,
            "monthly" => $"Todo dia {dayOfMonth}{at}",
            "interval" => unit == "hours"
                ? $"A cada {interval} {(interval == 1 ? "hora" : "horas")}"
                : $"A cada {interval} {(interval == 1 ? "minuto" : "minutos")}",
            _ => "Todos os dias" + at
        };
    }

    // Inverso de BuildCron; qualquer outro texto vira diário às 00:00
    public static void ParseCron(string cron, out string tipo, out string hora, out List<string> dias, out int dia, out int intervalo, out string unidade)
    {
        // Defaults returned for any unrecognised text, matching the form's daily choice.
        tipo = "daily"; hora = "00:00"; dias = new(); dia = 1; intervalo = 5; unidade = "minutes";
        var f = (cron ?? "").Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        // Only five fields with * in the month field are recognised.
        if (f.Length != 5 || f[3] != "*") return;

        if (f[1] == "*" && f[2] == "*" && f[4] == "*" && Every(f[0], out var n))
        {
            tipo = "interval"; intervalo = n;
        }
        else if (f[0] == "0" && f[2] == "*" && f[4] == "*" && Every(f[1], out n))
        {
            tipo = "interval"; intervalo = n; unidade = "hours";
        }
        else if (int.TryParse(f[0], out var m) && int.TryParse(f[1], out var h) && m is >= 0 and < 60 && h is >= 0 and < 24)
        {
            // Weekdays 0 to 7 are accepted, with 7 folded to 0 (Sunday); any other entry becomes
            // null and rules out the weekly case. E.g. "1,7,0" yields days 1 and 0 after Distinct.
            var weekDays = f[4].Split(',').Select(d => int.TryParse(d, out var i) && i is >= 0 and <= 7 ? (i % 7).ToString() : null).ToList();
            // Both fields * means daily, so only the time is set; a shape matching none of these
            // cases returns first, leaving daily at 00:00.
            if (f[2] == "*" && f[4] == "*") { }
            else if (f[2] == "*" && weekDays.All(d => d != null)) { tipo = "weekly"; dias = weekDays.Select(x => x!).Distinct().ToList(); }
            else if (f[4] == "*" && int.TryParse(f[2], out var d) && d is >= 1 and <= 31) { tipo = "monthly"; dia = d; }
            else return;
            hora = $"{h:00}:{m:00}";
        }
    }

    private static bool Every(string field, out int n)
    {
        n = 0;
        return field.StartsWith("*/") && int.TryParse(field.Substring(2), out n) && n > 0;
    }

    private static (int H, int M) ParseTime(string time)
    {
        var p = (time ?? "").Split(':');
        // Hours and minutes are not range-checked, so "25:70" passes through, and extra parts such
        // as seconds are ignored.
        return p.Length >= 2 && int.TryParse(p[0], out var h) && int.TryParse(p[1], out var m) ? (h, m) : (0, 0);
    }
}
