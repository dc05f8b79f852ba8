/*
 * Builds the player's catalogue of bindable actions and resolves which key gesture triggers each
 * one. InitializeBindingDefinitions registers every action through Define with a group, Russian
 * and English titles, search keywords, two gesture slots and a handler, then hands the finished
 * list to the command palette index. LoadBindingsFromSettings must run after that list exists. It
 * starts from the default preset, overlays the user's saved gestures, and falls back to the whole
 * default preset when a saved value cannot be parsed or the merged map fails validation. The
 * remaining helpers read _activeBindings to show a gesture, match live key input against an action
 * id, or toggle the palette overlay.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GlassVideoPlayer;

public partial class MainWindow
{
    /// <summary>
    /// Define calls run in a fixed order, grouped by category, and that order is the order of
    /// _bindingDefinitions. Entries inside the AldavelEdition.HasProFeatures blocks are never
    /// registered in other editions. Their ids are then unknown to the palette index, the presets
    /// and LoadBindingsFromSettings, which only iterates registered definitions.
    /// </summary>
    private void InitializeBindingDefinitions()
    {
        // ---------------------------------------------------------- Интерфейс ----------------------------------------------------------
        Define("interface.help", "Интерфейс", "Открыть подсказки", "Open help", "hotkeys shortcuts instructions клавиши помощь", new HotkeyGesture(Key.H, ModifierKeys.None), new HotkeyGesture(Key.H, ModifierKeys.None), ToggleHelp);
        // The id comes from CommandPaletteActionId rather than a literal, so other code can refer
        // to this action by the same constant. The keyword string mixes English and Russian words
        // so a search in either language can match.
        Define(CommandPaletteActionId, "Интерфейс", "Открыть командную палитру", "Open command palette", "search actions commands найти функцию поиск команд", new HotkeyGesture(Key.P, ModifierKeys.Control), new HotkeyGesture(Key.P, ModifierKeys.Control), ToggleCommandPalette);
        // Unlike most entries, this one passes canBeFirstKey: true as a named argument, alongside
        // F8 on ToggleInterfaceActionId below.
        Define(OpenSettingsActionId, "Интерфейс", "Открыть настройки", "Open settings", "preferences options параметры управление бинды", new HotkeyGesture(Key.J, ModifierKeys.None), new HotkeyGesture(Key.J, ModifierKeys.None), ToggleSettings, canBeFirstKey: true);
        // Both gesture slots are null, so this action starts with no key in either slot. It can
        // still be indexed for the palette and given a gesture by the user.
        Define("interface.bindings", "Интерфейс", "Открыть управление биндами", "Open key binding settings", "hotkeys shortcuts controls переназначить клавиши управление", null, null, OpenKeyBindingsOverlay);
        Define(ToggleInterfaceActionId, "Интерфейс", "Скрыть или вернуть интерфейс", "Hide or show interface", "ui controls overlay panels спрятать показать", new HotkeyGesture(Key.F8, ModifierKeys.None), new HotkeyGesture(Key.F8, ModifierKeys.None), ToggleHardInterface, canBeFirstKey: true);
        // Only the first gesture slot is filled here. The second slot stays null, a pattern that
        // most entries from here on follow.
        Define("interface.mode", "Интерфейс", "Сменить режим появления панелей", "Change interface visibility mode", "ui mouse pause panels мышь пауза", new HotkeyGesture(Key.F9, ModifierKeys.None), null, ToggleUiMode);
        Define("interface.exposure", "Интерфейс", "Коррекция изображения", "Toggle display correction", "levels range contrast exposure black brightness цвет диапазон контраст яркость", new HotkeyGesture(Key.F7, ModifierKeys.None), null, ToggleExposureDim);
        Define("window.maximize", "Интерфейс", "Полный экран с taskbar", "Maximize with taskbar", "window screen рабочий стол панель задач", new HotkeyGesture(Key.F10, ModifierKeys.None), null, ToggleWindowMaximized);
        Define("window.fullscreen", "Интерфейс", "Настоящий fullscreen", "True fullscreen", "full screen borderless taskbar полный экран без рамок", new HotkeyGesture(Key.F11, ModifierKeys.None), new HotkeyGesture(Key.F11, ModifierKeys.None), ToggleFullscreen);
        // The handler is an inline lambda, because minimising is a single property assignment with
        // no dedicated method.
        Define("window.minimize", "Интерфейс", "Свернуть окно", "Minimize window", "hide taskbar свернуть окно", null, null, () => WindowState = WindowState.Minimized);
        Define("operation.cancel", "Интерфейс", "Отменить текущую обработку", "Cancel current operation", "stop export processing отмена экспорт обработка", null, null, CancelActiveFileOperation);
        Define("settings.resume.clear", "Интерфейс", "Удалить сохранённые позиции", "Clear saved playback positions", "resume history continue сброс продолжение история", null, null, ClearSavedPositions);
        // The performance overlay action exists only in the pro edition. Without it, a saved
        // binding for "diagnostics.performance" is skipped when settings load, because the loop
        // walks registered definitions only.
        if (AldavelEdition.HasProFeatures)
        {
            Define("diagnostics.performance", "Интерфейс", "Показать производительность", "Show playback performance", "stats telemetry cpu memory allocations gc seek decoder fps dropped диагностика метрики", null, null, TogglePerformanceOverlay);
        }
        Define("diagnostics.open", "Интерфейс", "Открыть папку диагностики", "Open diagnostics folder", "logs playback debug журнал ошибки воспроизведение диагностика", null, null, OpenDiagnosticsFolder);
        // The handler is an empty lambda, so running this definition's action does nothing by
        // itself. The entry gives Escape an id that IsActionBinding and validation can see. It is
        // the only call here that passes two trailing positional booleans.
        Define("interface.escape", "Интерфейс", "Закрыть панель или выйти из fullscreen", "Close panel or exit fullscreen", "escape back cancel закрыть выйти", new HotkeyGesture(Key.Escape, ModifierKeys.None), new HotkeyGesture(Key.Escape, ModifierKeys.None), () => { }, false, true);

        // ---------------------------------------------------------- Плейлист ----------------------------------------------------------
        Define("playlist.sort.name", "Плейлист", "Сортировка по имени", "Sort by name", "filename alphabet natural порядок название", new HotkeyGesture(Key.F2, ModifierKeys.None), null, () => SetPlaylistSortMode(PlaylistSortMode.Name));
        // Each sort action wraps SetPlaylistSortMode in a lambda with a fixed PlaylistSortMode
        // value, so F2 to F5 all share one method.
        Define("playlist.sort.date", "Плейлист", "Сортировка по дате", "Sort by date", "modified newest time изменение новые сначала", new HotkeyGesture(Key.F3, ModifierKeys.None), null, () => SetPlaylistSortMode(PlaylistSortMode.ModifiedDate));
        Define("playlist.sort.type", "Плейлист", "Сортировка по типу", "Sort by type", "extension format расширение формат", new HotkeyGesture(Key.F4, ModifierKeys.None), null, () => SetPlaylistSortMode(PlaylistSortMode.Type));
        Define("playlist.sort.explorer", "Плейлист", "Порядок открытой папки Проводника", "Use File Explorer order", "folder view windows explorer проводник папка порядок", new HotkeyGesture(Key.F5, ModifierKeys.None), null, () => SetPlaylistSortMode(PlaylistSortMode.ExplorerView));
        // Ctrl+Left is a different HotkeyGesture from the plain Left used by
        // playback.seek.backward, because the modifiers differ. Both can therefore coexist in one
        // map.
        Define("playlist.previous", "Плейлист", "Предыдущее видео", "Previous video", "back earlier file прошлое назад файл", new HotkeyGesture(Key.Left, ModifierKeys.Control), new HotkeyGesture(Key.Left, ModifierKeys.Control), () => OpenNextVideo(-1));
        Define("playlist.next", "Плейлист", "Следующее видео", "Next video", "forward following file далее вперёд файл", new HotkeyGesture(Key.Right, ModifierKeys.Control), new HotkeyGesture(Key.Right, ModifierKeys.Control), () => OpenNextVideo(1));
        Define("file.open", "Плейлист", "Открыть видео", "Open video", "choose browse media file выбрать обзор файл", new HotkeyGesture(Key.O, ModifierKeys.Control), new HotkeyGesture(Key.O, ModifierKeys.Control), ShowOpenDialog);

        // -------------------------------------------------- Воспроизведение ---------------------------------------------
        Define("playback.toggle", "Воспроизведение", "Пауза или воспроизведение", "Play or pause", "resume stop start продолжить остановить играть", new HotkeyGesture(Key.Space, ModifierKeys.None), new HotkeyGesture(Key.Space, ModifierKeys.None), TogglePlayPause);
        // The seek step is fixed at 10 in the lambda: -10 goes back and 10 goes forward, the same
        // value the titles state in seconds.
        Define("playback.seek.backward", "Воспроизведение", "Назад на 10 секунд", "Seek backward 10 seconds", "rewind jump перемотка назад десять", new HotkeyGesture(Key.Left, ModifierKeys.None), new HotkeyGesture(Key.Left, ModifierKeys.None), () => SeekBy(-10));
        Define("playback.seek.forward", "Воспроизведение", "Вперёд на 10 секунд", "Seek forward 10 seconds", "skip jump перемотка вперед десять", new HotkeyGesture(Key.Right, ModifierKeys.None), new HotkeyGesture(Key.Right, ModifierKeys.None), () => SeekBy(10));
        // Volume steps are ±5 per press. Any clamping to a valid range is left to ChangeVolume.
        Define("playback.volume.up", "Воспроизведение", "Громкость +5", "Volume up", "audio louder sound звук громче", new HotkeyGesture(Key.Up, ModifierKeys.None), new HotkeyGesture(Key.Up, ModifierKeys.None), () => ChangeVolume(5));
        Define("playback.volume.down", "Воспроизведение", "Громкость −5", "Volume down", "audio quieter sound звук тише", new HotkeyGesture(Key.Down, ModifierKeys.None), new HotkeyGesture(Key.Down, ModifierKeys.None), () => ChangeVolume(-5));
        Define("playback.loop", "Воспроизведение", "Повтор всего видео", "Toggle video loop", "repeat replay повтор цикл", new HotkeyGesture(Key.L, ModifierKeys.None), null, ToggleLoop);
        Define("playback.audio.next", "Воспроизведение", "Следующая аудиодорожка", "Next audio track", "language sound stream язык звук дорожка", new HotkeyGesture(Key.F6, ModifierKeys.None), null, () => CycleAudioTrack(1));
        // Shift+F6 and plain F6 count as distinct gestures, so previous and next audio track share
        // a key and differ only by Shift. Shift+V follows the same pattern for subtitles.
        Define("playback.audio.previous", "Воспроизведение", "Предыдущая аудиодорожка", "Previous audio track", "language sound stream язык звук дорожка", new HotkeyGesture(Key.F6, ModifierKeys.Shift), null, () => CycleAudioTrack(-1));
        Define("playback.audio.panel", "Воспроизведение", "Открыть список аудиодорожек", "Open audio track list", "language sound stream select язык звук выбрать", null, null, ToggleAudioTrackOverlay);
        Define("playback.subtitle.toggle", "Воспроизведение", "Включить или выключить субтитры", "Toggle subtitles", "captions srt subs текст перевод субтитры", new HotkeyGesture(Key.V, ModifierKeys.None), null, ToggleSubtitles);
        Define("playback.subtitle.next", "Воспроизведение", "Следующая дорожка субтитров", "Next subtitle track", "captions language srt subs дорожка язык субтитры", new HotkeyGesture(Key.V, ModifierKeys.Shift), null, () => CycleSubtitleTrack(1));
        Define("playback.subtitle.previous", "Воспроизведение", "Предыдущая дорожка субтитров", "Previous subtitle track", "captions language srt subs дорожка язык субтитры", null, null, () => CycleSubtitleTrack(-1));
        Define("playback.subtitle.panel", "Воспроизведение", "Открыть панель субтитров", "Open subtitle panel", "captions srt file delay выбрать файл задержка субтитры", null, null, ToggleSubtitleOverlay);
        Define("playback.subtitle.open", "Воспроизведение", "Открыть внешний SRT", "Open external SRT", "captions browse file выбрать внешний субтитры", null, null, OpenSubtitleFile);
        Define("playback.subtitle.delay.earlier", "Воспроизведение", "Субтитры на 100 мс раньше", "Move subtitles 100 ms earlier", "captions timing sync delay раньше синхронизация", new HotkeyGesture(Key.Left, ModifierKeys.Alt), null, () => AdjustSubtitleDelay(-100));
        Define("playback.subtitle.delay.later", "Воспроизведение", "Субтитры на 100 мс позже", "Move subtitles 100 ms later", "captions timing sync delay позже синхронизация", new HotkeyGesture(Key.Right, ModifierKeys.Alt), null, () => AdjustSubtitleDelay(100));
        // The lambda reads _subtitleDelayMs at the moment it runs, not when it is defined. It
        // passes the negated current delay, so a delay of 300 becomes AdjustSubtitleDelay(-300)
        // and the net delay returns to 0.
        Define("playback.subtitle.delay.reset", "Воспроизведение", "Сбросить задержку субтитров", "Reset subtitle delay", "captions timing sync zero задержка ноль", null, null, () => AdjustSubtitleDelay(-_subtitleDelayMs));
        Define("playback.rate.up", "Воспроизведение", "Скорость +", "Increase playback speed", "rate faster быстрее темп", new HotkeyGesture(Key.Add, ModifierKeys.None), null, () => ChangeRate(1));
        // The alternate speed keys use separate ids pointing to the same ChangeRate call. Because
        // each id holds its own gesture, both the numpad key and the main-keyboard key can be
        // bound at once.
        Define("playback.rate.up.alternate", "Воспроизведение", "Скорость + · дополнительный", "Increase speed alternate binding", "rate faster secondary быстрее дополнительный", new HotkeyGesture(Key.OemPlus, ModifierKeys.Shift), null, () => ChangeRate(1));
        Define("playback.rate.down", "Воспроизведение", "Скорость −", "Decrease playback speed", "rate slower медленнее темп", new HotkeyGesture(Key.Subtract, ModifierKeys.None), null, () => ChangeRate(-1));
        Define("playback.rate.down.alternate", "Воспроизведение", "Скорость − · дополнительный", "Decrease speed alternate binding", "rate slower secondary медленнее дополнительный", new HotkeyGesture(Key.OemMinus, ModifierKeys.None), null, () => ChangeRate(-1));
        Define("playback.rotate", "Воспроизведение", "Повернуть видео на 90°", "Rotate video 90 degrees", "turn orientation portrait landscape поворот ориентация", new HotkeyGesture(Key.R, ModifierKeys.None), null, RotateVideo);
        Define("playback.mirror.horizontal", "Воспроизведение", "Отразить видео по горизонтали", "Mirror video horizontally", "flip left right temporary view зеркало отражение горизонталь", new HotkeyGesture(Key.X, ModifierKeys.None), null, ToggleHorizontalMirror);
        Define("playback.mirror.vertical", "Воспроизведение", "Отразить видео по вертикали", "Mirror video vertically", "flip top bottom temporary view зеркало отражение вертикаль", new HotkeyGesture(Key.Y, ModifierKeys.None), null, ToggleVerticalMirror);
        // Ctrl+R is distinct from the plain R used by playback.rotate, because the modifiers
        // differ.
        Define("playback.transform.reset", "Воспроизведение", "Сбросить поворот, отражения, zoom и камеру", "Reset all view transforms", "identity original temporary view исходный сброс преобразования", new HotkeyGesture(Key.R, ModifierKeys.Control), null, ResetAllVisualTransforms);
        Define("playback.frame.previous", "Воспроизведение", "Примерно на кадр назад", "Previous frame", "frame step backward покадрово кадр назад", new HotkeyGesture(Key.NumPad4, ModifierKeys.None), null, StepFrameBackward);
        Define("playback.frame.next", "Воспроизведение", "Примерно на кадр вперёд", "Next frame", "frame step forward покадрово кадр вперед", new HotkeyGesture(Key.NumPad6, ModifierKeys.None), null, StepFrameForward);

        // --------------------------------------------------- Сравнение --------------------------------------------------
        if (AldavelEdition.HasProFeatures)
        {
            Define("comparison.toggle", "Сравнение", "Открыть или закрыть сравнение A/B", "Open or close A-B comparison", "two videos compare diff второе видео сравнить версии", new HotkeyGesture(Key.D, ModifierKeys.Control), null, ToggleComparisonMode);
            // _comparisonActive is read when the action runs, so SelectComparisonVideo receives
            // the current comparison state at that moment.
            Define("comparison.replace", "Сравнение", "Выбрать или заменить видео B", "Choose or replace video B", "second video browse другое второе заменить выбрать", null, null, () => SelectComparisonVideo(_comparisonActive));
            // Ctrl+Shift+D combines two modifier flags with a bitwise OR. The result differs from
            // the Ctrl+D used by comparison.toggle.
            Define("comparison.swap", "Сравнение", "Поменять видео A и B местами", "Swap videos A and B", "exchange switch sides поменять местами", new HotkeyGesture(Key.D, ModifierKeys.Control | ModifierKeys.Shift), null, SwapComparisonVideos);
            Define("comparison.mode.side", "Сравнение", "Режим сравнения «Рядом»", "Side-by-side comparison mode", "split two panels рядом два окна", null, null, () => SetComparisonViewMode(ComparisonViewMode.SideBySide));
            Define("comparison.mode.overlay", "Сравнение", "Режим сравнения «Наложение»", "Overlay comparison mode", "opacity blend прозрачность слой наложить", null, null, () => SetComparisonViewMode(ComparisonViewMode.Overlay));
            Define("comparison.mode.wipe.vertical", "Сравнение", "Вертикальная шторка сравнения", "Vertical comparison wipe", "divider left right разделитель лево право", null, null, () => SetComparisonViewMode(ComparisonViewMode.VerticalWipe));
            Define("comparison.mode.wipe.horizontal", "Сравнение", "Горизонтальная шторка сравнения", "Horizontal comparison wipe", "divider top bottom разделитель верх низ", null, null, () => SetComparisonViewMode(ComparisonViewMode.HorizontalWipe));
            Define("comparison.offset.back", "Сравнение", "Сместить видео B на кадр назад", "Offset video B one frame backward", "sync delay earlier компенсация синхронизация раньше", null, null, () => AdjustComparisonOffsetByFrame(-1));
            Define("comparison.offset.forward", "Сравнение", "Сместить видео B на кадр вперёд", "Offset video B one frame forward", "sync delay later компенсация синхронизация позже", null, null, () => AdjustComparisonOffsetByFrame(1));
            // The reset sets the offset to 0 directly through SetComparisonOffset, rather than
            // stepping frame by frame as the two offset actions above do.
            Define("comparison.offset.reset", "Сравнение", "Сбросить смещение видео B", "Reset video B offset", "sync zero align компенсация ноль выровнять", null, null, () => SetComparisonOffset(0));
        }

        // ------------------------------------------------------ Маркеры ------------------------------------------------------
        Define("marker.quick", "Маркеры", "Поставить быстрый маркер", "Add quick marker", "bookmark timestamp метка таймкод момент", new HotkeyGesture(Key.M, ModifierKeys.None), null, AddQuickMarker);
        Define("marker.note", "Маркеры", "Поставить маркер с заметкой", "Add marker with note", "bookmark comment timestamp метка комментарий таймкод", new HotkeyGesture(Key.M, ModifierKeys.Shift), null, AddMarkerWithNote);
        Define("marker.panel", "Маркеры", "Открыть или закрыть панель маркеров", "Open markers panel", "bookmarks notes list список заметки метки", new HotkeyGesture(Key.M, ModifierKeys.Control), null, ToggleMarkerOverlay);
        Define("marker.copy.list", "Маркеры", "Копировать список маркеров", "Copy marker list", "bookmarks notes clipboard список заметки буфер", null, null, CopyAllMarkers);
        Define("marker.export.txt", "Маркеры", "Экспортировать маркеры в TXT", "Export markers to TXT", "bookmarks notes text save список заметки текст", null, null, () => ExportMarkers("txt"));
        Define("marker.export.csv", "Маркеры", "Экспортировать маркеры в CSV", "Export markers to CSV", "bookmarks notes table spreadsheet список заметки таблица", null, null, () => ExportMarkers("csv"));

        // ---------------------------------------------- Обрезка и файлы ----------------------------------------------
        if (AldavelEdition.HasProFeatures)
        {
            Define("clip.point.a", "Обрезка и файлы", "Поставить точку A", "Set point A", "clip range start in обрезка начало диапазон", new HotkeyGesture(Key.A, ModifierKeys.Shift), null, SetAPoint);
            Define("clip.point.b", "Обрезка и файлы", "Поставить точку B", "Set point B", "clip range end out обрезка конец диапазон", new HotkeyGesture(Key.B, ModifierKeys.Shift), null, SetBPoint);
            // _aMs and _bMs are read when the action runs, so a jump always targets the point as
            // it is set at that time. The second argument is a fixed Russian label passed to
            // JumpToABPoint.
            Define("clip.jump.a", "Обрезка и файлы", "Перейти к точке A", "Jump to point A", "clip range start seek обрезка начало перейти", null, null, () => JumpToABPoint(_aMs, "Точка A"));
            Define("clip.jump.b", "Обрезка и файлы", "Перейти к точке B", "Jump to point B", "clip range end seek обрезка конец перейти", null, null, () => JumpToABPoint(_bMs, "Точка B"));
            Define("clip.clear.a", "Обрезка и файлы", "Очистить точку A", "Clear point A", "clip range remove reset обрезка удалить сброс", null, null, ClearAPoint);
            Define("clip.clear.b", "Обрезка и файлы", "Очистить точку B", "Clear point B", "clip range remove reset обрезка удалить сброс", null, null, ClearBPoint);
            Define("clip.clear.all", "Обрезка и файлы", "Очистить точки A и B", "Clear points A and B", "clip range remove reset both обрезка удалить сброс обе", null, null, ClearABPoints);
            Define("clip.quick", "Обрезка и файлы", "Быстро сохранить A–B", "Quick save A-B clip", "export cut trim fragment обрезка экспорт фрагмент", new HotkeyGesture(Key.S, ModifierKeys.Shift), null, SaveABClip);
            Define("clip.advanced", "Обрезка и файлы", "Расширенный экспорт A–B", "Advanced A-B export", "save cut trim fragment options обрезка экспорт настройки", new HotkeyGesture(Key.S, ModifierKeys.Control | ModifierKeys.Shift), null, OpenClipExportOverlay);
        }
        // The screenshot action is registered in every edition. It sits between two pro-only
        // blocks, so the group "Обрезка и файлы" still has entries without pro features.
        Define("file.screenshot", "Обрезка и файлы", "Сохранить скриншот", "Save screenshot", "capture image picture frame снимок изображение кадр", new HotkeyGesture(Key.S, ModifierKeys.None), null, SaveScreenshot);
        if (AldavelEdition.HasProFeatures)
        {
            Define("file.frames.advanced", "Обрезка и файлы", "Расширенный экспорт кадров", "Advanced frame export", "contact sheet sequence interval webp jpeg frames серия контактный лист", new HotkeyGesture(Key.S, ModifierKeys.Control), null, OpenFrameExportOverlay);
        }
        // Plain S, Ctrl+S, Ctrl+Shift+C, Ctrl+C and Ctrl+Alt+C are all distinct gestures, so these
        // file actions share letters without clashing.
        Define("file.copy.frame", "Обрезка и файлы", "Копировать текущий кадр", "Copy current frame", "clipboard image picture capture буфер изображение снимок", new HotkeyGesture(Key.C, ModifierKeys.Control | ModifierKeys.Shift), null, CopyCurrentFrameToClipboard);
        Define("file.info", "Обрезка и файлы", "Показать информацию о текущем файле", "Show current file information", "metadata codec resolution fps свойства кодек разрешение", new HotkeyGesture(Key.I, ModifierKeys.None), null, ToggleFileInfoOverlay);
        Define("file.show.in.explorer", "Обрезка и файлы", "Открыть папку и выделить видео", "Show video in File Explorer", "folder reveal locate проводник найти папка", new HotkeyGesture(Key.OemTilde, ModifierKeys.Control), null, OpenExplorerAndSelect);
        Define("file.copy", "Обрезка и файлы", "Скопировать видеофайл", "Copy video file", "clipboard media буфер файл", new HotkeyGesture(Key.C, ModifierKeys.Control), null, CopyCurrentFileToClipboard);
        Define("file.copy.path", "Обрезка и файлы", "Скопировать путь к видео", "Copy video path", "clipboard location filename буфер адрес расположение", new HotkeyGesture(Key.C, ModifierKeys.Control | ModifierKeys.Alt), null, CopyCurrentPath);
        Define("file.rename", "Обрезка и файлы", "Переименовать текущее видео", "Rename current video", "filename edit name переименовать имя файл", null, null, OpenRenameCurrentFile);
        Define("file.move", "Обрезка и файлы", "Переместить текущее видео…", "Move current video", "folder organize relocate перенос папка переместить", null, null, ChooseMoveCurrentFileFolder);
        Define("file.recycle", "Обрезка и файлы", "Удалить текущее видео в корзину", "Move current video to Recycle Bin", "delete trash remove корзина удалить безопасно", null, null, RecycleCurrentFile);
        // Action folder numbers shown to the user start at 1, but the index passed to
        // MoveCurrentFileToActionFolder starts at 0. Folder 1 maps to 0 and folder 2 maps to 1.
        Define("file.move.action.1", "Обрезка и файлы", "Переместить в папку-действие 1", "Move to action folder 1", "triage organize folder сортировка папка действие один", null, null, () => MoveCurrentFileToActionFolder(0));
        Define("file.move.action.2", "Обрезка и файлы", "Переместить в папку-действие 2", "Move to action folder 2", "triage organize folder сортировка папка действие два", null, null, () => MoveCurrentFileToActionFolder(1));
        Define("file.open.baroditor", "Обрезка и файлы", "Открыть исходник в AldavelDitor", "Open source in AldavelDitor", "editor save transform монтаж редактор сохранить преобразование", null, null, OpenCurrentFileInDorroNia);

        // The index is built after the last Define, so it receives the complete list of
        // definitions for this edition.
        _commandPaletteIndex = new CommandPaletteIndex(_bindingDefinitions);
    }

    /// <summary>
    /// The bool picks between the two preset kinds: true gives Minimal, false gives ObdeBexDefault.
    /// The gestures themselves come from KeyBindingPresetService, working from the registered
    /// definitions.
    /// </summary>
    private Dictionary<string, HotkeyGesture?> CreateBindingPreset(bool minimal)
    {
        return KeyBindingPresetService.Create(_bindingDefinitions, minimal ? KeyBindingPresetKind.Minimal : KeyBindingPresetKind.ObdeBexDefault);
    }

    /// <summary>
    /// Requires _bindingDefinitions to be populated first, because both the default preset and the
    /// merge loop come from it. When the merge succeeds, nothing is written back and BindingPreset
    /// is left as it was.
    /// </summary>
    private void LoadBindingsFromSettings()
    {
        // Replaces a null saved map with an empty one, so the copy on the next line has a source.
        _settings.KeyBindings ??= new();
        // The map is rebuilt with a case-insensitive comparer, so a saved key like
        // "Playback.Toggle" still matches "playback.toggle". If two saved keys differ only by
        // case, the copy throws an exception rather than merging them.
        _settings.KeyBindings = new(_settings.KeyBindings, StringComparer.OrdinalIgnoreCase);
        // A missing or blank preset name is stored as "Custom"; any other name is kept unchanged.
        if (string.IsNullOrWhiteSpace(_settings.BindingPreset)) _settings.BindingPreset = "Custom";

        // The candidate starts as the full default preset. Any action absent from settings
        // therefore keeps its default gesture.
        var candidate = CreateBindingPreset(false);
        foreach (var definition in _bindingDefinitions)
        {
            // An id with no saved entry keeps the default from the candidate.
            if (!_settings.KeyBindings.TryGetValue(definition.Id, out var value)) continue;
            // A saved blank value means the action was deliberately left without a gesture. It
            // overrides the default with null instead of being treated as an error.
            if (string.IsNullOrWhiteSpace(value))
            {
                candidate[definition.Id] = null;
                continue;
            }
            // One unparsable value discards every saved gesture, including the valid ones. The
            // defaults are restored, the preset is labelled "ObdeBex Default", and the result is
            // written back to settings.
            if (!HotkeyGesture.TryParse(value, out var parsed))
            {
                // _activeBindings is assigned before WriteActiveBindingsToSettings is called, and
                // a fresh preset is used rather than the partly filled candidate.
                _activeBindings = CreateBindingPreset(false);
                _settings.BindingPreset = "ObdeBex Default";
                WriteActiveBindingsToSettings();
                return;
            }
            candidate[definition.Id] = parsed;
        }

        // Additive upgrades must not overwrite an existing custom gesture. A
        // new action with the same gesture is left unassigned.
        foreach (var newDefinition in _bindingDefinitions.Where(definition => !_settings.KeyBindings.ContainsKey(definition.Id)))
        {
            // Only new definitions that come with a default gesture are checked, since a null
            // default cannot clash with anything.
            if (!candidate.TryGetValue(newDefinition.Id, out var newGesture) || newGesture is null) continue;
            // Only definitions already present in the saved settings count as owners. For example,
            // a saved Ctrl+L on one action and a new action defaulting to Ctrl+L leave the new one
            // at null. A saved blank entry holds null and never matches, because newGesture is
            // non-null at this point. Two new actions sharing a default are not compared here;
            // ValidateBindingMap judges that afterwards.
            var conflictsWithExistingSavedBinding = _bindingDefinitions.Any(existingDefinition =>
                !string.Equals(existingDefinition.Id, newDefinition.Id, StringComparison.OrdinalIgnoreCase)
                && _settings.KeyBindings.ContainsKey(existingDefinition.Id)
                && candidate.TryGetValue(existingDefinition.Id, out var existingGesture)
                && existingGesture == newGesture);
            if (conflictsWithExistingSavedBinding) candidate[newDefinition.Id] = null;
        }

        // The error text is discarded. Any map that the rules reject is replaced with the default
        // preset, in the same way as a parse failure.
        if (!ValidateBindingMap(candidate, out _))
        {
            _activeBindings = CreateBindingPreset(false);
            _settings.BindingPreset = "ObdeBex Default";
            WriteActiveBindingsToSettings();
            return;
        }
        // Reached only when every saved value parsed and the merged map passed validation.
        _activeBindings = candidate;
    }

    /// <summary>
    /// Checks against the full registered list, so the rules can take every defined action into
    /// account, not only those with a gesture.
    /// </summary>
    private bool ValidateBindingMap(IReadOnlyDictionary<string, HotkeyGesture?> bindings, out string error)
    {
        return KeyBindingRules.Validate(_bindingDefinitions, bindings, out error);
    }

    /// <summary>
    /// Does a linear scan with a case-insensitive comparison and returns the first match, or null
    /// for an unknown id.
    /// </summary>
    private KeyBindingDefinition? GetBindingDefinition(string id) => _bindingDefinitions.FirstOrDefault(definition => string.Equals(definition.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the fallback, an em dash by default, both when the id is absent from _activeBindings
    /// and when it is present but unbound (null).
    /// </summary>
    private string GetBindingDisplay(string actionId, string fallback = "—")
    {
        return _activeBindings.TryGetValue(actionId, out var gesture) && gesture is not null ? gesture.ToDisplayString() : fallback;
    }

    /// <summary>
    /// Converts the raw key and modifiers into a HotkeyGesture and compares it with the bound
    /// gesture using ==. The result is false when the input cannot form a gesture, when the id has
    /// no entry, or when the action is unbound.
    /// </summary>
    private bool IsActionBinding(Key key, ModifierKeys modifiers, string actionId)
    {
        if (!HotkeyGesture.TryFromInput(key, modifiers, out var gesture)) return false;
        return _activeBindings.TryGetValue(actionId, out var bound) && bound == gesture;
    }

    /// <summary>
    /// Only Visible counts as open, so both Hidden and Collapsed take the open branch.
    /// </summary>
    private void ToggleCommandPalette()
    {
        if (CommandPaletteOverlay.Visibility == Visibility.Visible) CloseCommandPalette();
        else OpenCommandPalette();
    }
}
