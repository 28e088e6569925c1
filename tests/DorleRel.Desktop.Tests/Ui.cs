using System.Net;
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorleRel.Desktop.Tests;

/// <summary>Thread de interface (STA, com laço de mensagens) onde o MainForm roda como no programa,
/// resposta aos diálogos modais e acesso aos membros privados.</summary>
internal static class Ui
{
    private const int Timeout = 60000;
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    /// <summary>
    /// This must stay declared before Context. Static initializers run in text order, so a later "=
    /// null!" would overwrite the thread StartLoop assigned.
    /// </summary>
    private static Thread _thread = null!;
    private static readonly SynchronizationContext Context = StartLoop();

    private static SynchronizationContext StartLoop()
    {
        SynchronizationContext? context = null;
        var ready = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        // WinForms controls and dialogs need a single-threaded apartment, and it can only be set
        // before Start.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // This returns only once the loop thread has created its context, so Context is never
        // null.
        ready.Wait();
        // Ao descarregar o domínio, os finalizadores liberam recursos do X: o laço termina antes, sem disputar a conexão com eles.
        AppDomain.CurrentDomain.DomainUnload += (_, _) =>
        {
            context!.Post(_ => Application.ExitThread(), null);
            _thread.Join(Timeout);
        };
        return context!;
    }

    /// <summary>Começa a ação na thread da interface e devolve sua tarefa (fluxos que abrem diálogos).</summary>
    public static Task<T> Start<T>(Func<Task<T>> action)
    {
        // Continuations run off the UI thread. Otherwise test code awaiting this task could resume
        // inline inside the posted callback and stall the message loop.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Context.Post(async _ =>
        {
            try { done.SetResult(await action()); }
            catch (Exception e) { done.SetException(e); }
        }, null);
        return done.Task;
    }

    public static Task<bool> Start(Func<Task> action) => Start(async () => { await action(); return true; });

    public static T Wait<T>(Task<T> task) => task.Wait(Timeout) ? task.Result : throw new TimeoutException("A ação não terminou.");

    /// <summary>
    /// On the UI thread this runs inline. Posting and then waiting there would block the very loop
    /// that has to run the post, until the timeout.
    /// </summary>
    public static T Run<T>(Func<T> action) => Thread.CurrentThread == _thread ? action() : Wait(Start(() => Task.FromResult(action())));

    public static void Run(Action action) => Run(() => { action(); return true; });

    /// <summary>Roda um método assíncrono privado do objeto na thread da interface e espera o fim.</summary>
    public static void Await(this object target, string method, params object?[] args) => Wait(target.Begin(method, args));

    public static Task<bool> Begin(this object target, string method, params object?[] args) =>
        Start(() => (Task)target.CallHere(method, args)!);

    public static object? Call(this object target, string method, params object?[] args) => Run(() => target.CallHere(method, args));

    /// <summary>Chama o método privado na thread atual (já a da interface).</summary>
    public static object? CallHere(this object target, string method, params object?[] args) =>
        target.GetType().GetMethod(method, Members)!.Invoke(target, args);

    public static T Get<T>(this object target, string field) => Run(() => (T)target.GetType().GetField(field, Members)!.GetValue(target)!);

    public static void Set(this object target, string field, object? value) => Run(() => target.GetType().GetField(field, Members)!.SetValue(target, value));

    /// <summary>Espera até a condição, lida na thread da interface, ficar verdadeira.</summary>
    public static void Until(Func<bool> condition, string what)
    {
        var deadline = DateTime.Now.AddMilliseconds(Timeout);
        while (!Run(condition))
        {
            if (DateTime.Now > deadline) throw new TimeoutException("Esperando: " + what);
            Thread.Sleep(100);
        }
    }

    /// <summary>Espera o diálogo modal cujo título contém <paramref name="title"/>, deixa <paramref name="fill"/>
    /// preenchê-lo e clica o botão <paramref name="button"/>. Devolve o texto dos rótulos do diálogo.</summary>
    public static string Answer(string title, string button, Action<Form>? fill = null)
    {
        Form? form = null;
        // The newest open modal form whose title contains the text is the one answered.
        Until(() => (form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Text.Contains(title))) != null, "diálogo " + title);
        return Run(() =>
        {
            // Labels are read before the click, since the click closes the dialog.
            var text = string.Join(" | ", All(form!).OfType<Label>().Select(l => l.Text));
            fill?.Invoke(form!);
            // Button texts may carry '&' mnemonic markers.
            All(form!).OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();
            return text;
        });
    }

    public static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
}

/// <summary>O MainForm aberto como Program o abre, já conectado ao serviço.</summary>
internal sealed class App : IDisposable
{
    public MainForm Form { get; }
    public ApiClient Api { get; } = new(EnvHelper.ReadPort("8080"));

    public App(string expectedPill = "Conectado")
    {
        Form = Ui.Run(() => { var form = new MainForm(); form.Show(); return form; });
        Ui.Until(() => Form.Get<StatusPill>("_statusPill").Text.StartsWith(expectedPill), "status " + expectedPill);
    }

    /// <summary>Libera as telas avançadas depois de mostrar que uma chave errada é recusada.</summary>
    public App Unlocked()
    {
        // UnlockAdvanced shows a modal dialog, so it is only started. Waiting for it here would
        // hang until the timeout, because the dialog is answered from this thread.
        var refused = Ui.Start(() => { Form.CallHere("UnlockAdvanced", 2); return Task.CompletedTask; });
        Ui.Answer("Acesso", "Acessar", f => Ui.All(f).OfType<TextBox>().First().Text = "chave-errada");
        Assert.Contains("Chave de acesso inválida.", Ui.Answer("Acesso", "Cancelar"));
        Ui.Wait(refused);
        Assert.False(Form.Get<bool>("_hasAdvancedAccess"));
        // Once the refusal is proven, access is granted directly and no valid key is ever typed.
        Form.Set("_hasAdvancedAccess", true);
        Form.Call("ShowPage", 2);
        Form.Await("LoadAdvancedAsync");
        return this;
    }

    public string Message => Ui.Run(() => Form.Get<Label>("_messageLabel").Text);

    public void Dispose()
    {
        Ui.Run(() =>
        {
            // Timers are stopped first so no tick runs against the closing form.
            foreach (var field in typeof(MainForm).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(System.Windows.Forms.Timer)))
                ((System.Windows.Forms.Timer)field.GetValue(Form)!).Stop();
            Form.Close();
            Form.Dispose();
        });
        Api.Dispose();
    }
}

/// <summary>Servidor HTTP local do teste (webhook, manifesto e instalador de atualização).</summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public List<string> Bodies { get; } = new();
    public string Url { get; }

    public LocalServer(int port, Func<string, byte[]> answer)
    {
        Url = $"http://localhost:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                // Every request body is stored, empty when there is none. The lock covers tests
                // reading Bodies from another thread.
                using (var reader = new StreamReader(context.Request.InputStream)) lock (Bodies) Bodies.Add(reader.ReadToEnd());
                // The reply depends only on the request path.
                var bytes = answer(context.Request.Url!.AbsolutePath);
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
