using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CyviFen.Client.Services;

namespace CyviFen.Client
{
    public partial class App : Application
    {
        // Глобальный флаг: стартуем ли в трее (выставляет OnStartup по аргументу --tray,
        // который кладёт автозапуск).
        public static bool StartHidden { get; private set; }

        private const string MutexName = "CyviFen.SingleInstance.v1";
        private const string ActivateEventName = "CyviFen.Activate.v1";

        private Mutex? _single;
        private EventWaitHandle? _activate;

        protected override void OnStartup(StartupEventArgs e)
        {
            StartHidden = e.Args.Any(a => a.Equals("--tray", StringComparison.OrdinalIgnoreCase));

            // Одна копия приложения. Второй запуск просто будит первую (поднимает окно)
            // и сразу гаснет. Тесты запускают копии параллельно, поэтому под CYVIFEN_ALLOW_SECOND
            // используем отдельный mutex.
            bool allowSecond = Environment.GetEnvironmentVariable("CYVIFEN_ALLOW_SECOND") == "1";

            // Слушаем сигнал «покажись», который может прислать запуск. The event is made before
            // the mutex, so a second copy that finds the mutex always finds the event too.
            _activate = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
            _single = new Mutex(true, allowSecond ? MutexName + ".test" : MutexName, out var firstInstance);
            if (!firstInstance)
            {
                _activate.Set();
                Shutdown();
                return;
            }

            // This is a background thread, so the endless wait never keeps the process alive;
            // window work is passed to the UI thread.
            var listener = new Thread(() =>
            {
                // The event is AutoReset, so each Set releases one wait, and launches signalled
                // before the next wait merge into one BringToFront.
                while (_activate.WaitOne())
                    Dispatcher.BeginInvoke(() =>
                    {
                        (MainWindow as MainWindow)?.BringToFront();
                    });
            })
            { IsBackground = true, Name = "CyviFen.activate" };
            listener.Start();

            DispatcherUnhandledException += (_, args) =>
            {
                Log.Error("unhandled UI exception", args.Exception);
                args.Handled = true; // не даём падать всему приложению из-за ошибки обработчика
                try
                {
                    MessageBox.Show(
                        "Что-то пошло не так, но приложение продолжает работать.\n\n" +
                        "Подробности записаны в журнал (О приложении → Показать журнал). Если ошибка повторяется — напиши в поддержку.",
                        "CyviFen", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch { }
            };
            // This only logs, because the event cannot stop the process from ending. An
            // ExceptionObject that is not an Exception is logged as null.
            AppDomain.CurrentDomain.UnhandledException += (_, args) => Log.Error("fatal exception", args.ExceptionObject as Exception);
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                Log.Error("unobserved task exception", args.Exception);
                args.SetObserved();
            };
            Log.Info("start " + AppUpdater.Current);

            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // A second copy also gets here without owning the mutex, so ReleaseMutex throws and
            // the catch absorbs it.
            try { _single?.ReleaseMutex(); } catch { }
            base.OnExit(e);
        }

        // Загрузка каждой Primary-кнопки: запускаем бесконечный блик в её шаблоне.
        private void OnPrimaryButtonLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is Button b) StartShine(b);
        }

        // Линейный градиент в ресурсах шарится между кнопками: сцепив TranslateTransform с
        // ОБЩЕЙ кистью, две кнопки мигуют одновременно. Поэтому для каждой кнопки клонируем
        // кисть и её трансформ и запускаем анимацию уже на своих копиях.
        public static void StartShine(Button button)
        {
            try
            {
                // This builds the template now so FindName can see "shine"; if any part is
                // missing, the shine is skipped.
                button.ApplyTemplate();
                if (button.Template?.FindName("shine", button) is not Border shine) return;
                if (shine.Background is not LinearGradientBrush shared) return;

                // A clone is never frozen, so its transform, read from the clone below, can be
                // animated for this button alone.
                var own = shared.Clone();
                shine.Background = own;
                if (own.RelativeTransform is not TranslateTransform tr) return;

                var anim = new DoubleAnimationUsingKeyFrames
                {
                    Duration = TimeSpan.FromSeconds(4.5), // 2.7 с простой + 1.8 с блика; без AutoReverse
                    RepeatBehavior = RepeatBehavior.Forever
                };
                anim.KeyFrames.Add(new LinearDoubleKeyFrame(-1.3, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                anim.KeyFrames.Add(new LinearDoubleKeyFrame(-1.3, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.7))));
                // The shine holds at -1.3 for 2.7 s, then eases across 2.6 brush
                // widths to 1.3 in 1.8 s, and each loop restarts at -1.3.
                anim.KeyFrames.Add(new SplineDoubleKeyFrame(1.3, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4.5)),
                    new KeySpline(0.42, 0, 0.58, 1)));
                tr.BeginAnimation(TranslateTransform.XProperty, anim);
            }
            catch { /* блик – это только украшение, не ломаем кнопку */ }
        }
    }
}
