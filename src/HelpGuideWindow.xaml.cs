/*
 * Shows a searchable help guide built from fixed topics, each holding titled entries with a
 * description, search keywords and an optional shortcut and icon. The constructor builds the
 * topics once, using the push-to-talk key name and whether the microphone hotkey was registered,
 * then fills a category list whose first item means all sections. FilterChanged combines the
 * selected category with the words typed in GuideSearch, keeps only entries containing every word,
 * and drops topics left empty. Escape closes the window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace SyroTro.Native;

public partial class HelpGuideWindow : Window
{
    /// <summary>
    /// Full, unfiltered guide. Filtering builds copies with `with` and never replaces this array,
    /// so each search starts from every entry. A topic's position here is its category index minus
    /// one.
    /// </summary>
    private readonly GuideTopic[] _topics;

    internal HelpGuideWindow(string talkKey, bool microphoneHotkeyRegistered)
    {
        // Built before InitializeComponent, so _topics is already set when any handler that reads
        // it runs.
        _topics = CreateTopics(talkKey, microphoneHotkeyRegistered);
        InitializeComponent();
        // The all-sections item takes index 0, so topic i appears at index i + 1. FilterChanged
        // depends on this offset.
        GuideCategory.ItemsSource = new[] { "Все разделы" }.Concat(_topics.Select(topic => topic.Title));
        // Starts on all sections.
        GuideCategory.SelectedIndex = 0;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Other keys pass through untouched. The preview event lets the window see Escape before
        // the focused control does.
        if (e.Key != Key.Escape) return;
        // Handled first, so Escape does not also reach the search box while the window closes.
        e.Handled = true;
        Close();
    }

    private void FilterChanged(object sender, RoutedEventArgs e)
    {
        // Returns early while GuideResults is still null, so nothing is filtered before the
        // results list exists.
        if (GuideResults is null) return;
        // A default separator splits on any whitespace, and RemoveEmptyEntries drops repeated
        // spaces. Empty search text gives no words, and All over no words is true, so every entry
        // in the chosen categories is kept. For example, "Ctrl + K  мут" normalizes to "Ctrl+K
        // мут" and splits into "Ctrl+K" and "мут".
        var words = Normalize(GuideSearch.Text).Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
        // SelectedIndex is -1 with no selection and 0 for all sections; both count as no category
        // filter through the `<= 0` test below.
        var category = GuideCategory.SelectedIndex;
        // With category 3, only the topic at index 2 passes, because category == index + 1. Each
        // surviving topic is copied with only its matching entries, and topics left with none are
        // removed.
        var filtered = _topics
            .Where((_, index) => category <= 0 || category == index + 1)
            .Select(topic => topic with { Entries = topic.Entries.Where(entry =>
            {
                // The topic title is part of each entry's text, so typing a topic's name matches
                // all of its entries. A null Shortcut interpolates as empty. The search words go
                // through the same Normalize, so both sides get the same letter and "+" rewriting.
                var haystack = Normalize($"{topic.Title} {entry.Title} {entry.Description} {entry.Shortcut} {entry.Keywords}");
                // A case-insensitive substring test, so a partial word matches: "микро" finds
                // "Микрофон". Every word must appear somewhere in the text, though not in order.
                return words.All(word => haystack.Contains(word, StringComparison.OrdinalIgnoreCase));
            }).ToArray() })
            .Where(topic => topic.Entries.Length > 0)
            .ToArray();
        // Only topics with at least one matching entry reach the results list.
        GuideResults.ItemsSource = filtered;
        // The no-results message shows only when every topic was filtered out.
        NoResults.Visibility = filtered.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Scrolls back to the top so a changed filter does not leave the view partway down the new
        // list.
        GuideScroll.ScrollToTop();
    }

    /// <summary>
    /// Treats ё as е in either case, and collapses the exact pattern " + " to "+", so "Ctrl + K"
    /// and "Ctrl+K" match each other. Other spacing around "+" is not changed.
    /// </summary>
    private static string Normalize(string text) => text.Replace('ё', 'е').Replace('Ё', 'Е').Replace(" + ", "+");

    /// <summary>
    /// Topic order here sets the category indexes used by FilterChanged. The microphone entry's
    /// description depends on microphoneHotkeyRegistered, and talkKey becomes the push-to-talk
    /// entry's shortcut, so searching for that key's name finds the entry. Keywords add extra
    /// search terms that are not in the visible text.
    /// </summary>
    private static GuideTopic[] CreateTopics(string talkKey, bool microphoneHotkeyRegistered) =>
    [
        new("Сервер и комнаты",
        [
            new("Home и адрес сервера", "Нажми Home слева, чтобы подключиться. Для смены адреса открой «Настройки SyroTro», укажи HTTPS-адрес и нажми «Подключиться к серверу».", "начало подключение закладка"),
            new("Голосовые каналы", "Нажми на комнату в списке слева, чтобы войти. Нажми на другую, чтобы перейти. Число «онлайн» показывает, сколько участников в комнате.", "войти звонок рум"),
            new("Гостевые", "Открой «Гостевые» слева, чтобы подключиться к гостевой комнате на пять участников.", "гости гостевой сервер"),
            new("Избранное и приглашения", "Нажми правой кнопкой по комнате. «В избранное» закрепляет её наверху. «Скопировать приглашение» на серверах SyroTro создаёт ссылку для входа из браузера или Native.", "ссылка поделиться пкм закрепить"),
            new("Выйти с сервера", "Кнопка под списком комнат завершает звонок и отключает от сервера. Для нового подключения снова нажми Home.", "выход отключиться покинуть")
        ]),
        new("Звонок и звук",
        [
            new("Микрофон", "Значок внизу включает или выключает передачу голоса. В режиме Push-to-Talk кнопка разрешает говорить по удержанию клавиши.", "мут размут mute", Icon: "\uE720"),
            new("Звук участников", "Кнопка динамика выключает или возвращает входящий звук для тебя. Микрофон управляется своей кнопкой.", "наушники deafen заглушить выключить звук", Icon: "\uE767"),
            new("Микрофон и наушники ▾", "Внизу звонка открой меню и выбери устройство в «Микрофон» или «Наушники и динамики». Смена применяется сразу, можно оставаться в комнате.", "поменять гарнитура колонки динамики аудио"),
            new("Проверить устройства", "В настройках открой «Звук и видео». «Обновить устройства» перечитывает список Windows. «Услышать себя» перед входом проверяет микрофон, «Проверить наушники» воспроизводит тон.", "тест записать слышу проверить микрофон"),
            new("Сохранить настройки медиа", "Сохраняет выбранные устройства, качество и битрейт. Звук переключается сразу в звонке. Качество камеры и экрана применяется при следующем запуске источника.", "сохранить выбор настройки")
        ]),
        new("Камера и демонстрация",
        [
            new("Камера", "Нажми значок камеры, выбери устройство и качество, затем нажми «Запустить камеру». Повторное нажатие значка выключает камеру.", "вебка webcam видео", Icon: "\uE722"),
            new("Демонстрация экрана", "Нажми значок экрана, выбери монитор и качество, затем «Показать монитор». В этом же меню можно сменить монитор или нажать «Остановить демонстрацию».", "демка скрин шеринг screen share", Icon: "\uE7F4"),
            new("Демонстрация отдельного окна", "В меню экрана нажми «Выбрать отдельное окно», выбери игру или приложение, проверь предпросмотр и нажми «Показать окно».", "игра окно приложение захват предпросмотр"),
            new("Передавать системный звук", "Включи этот флажок в окне выбора монитора перед началом демонстрации, чтобы зрители могли слышать звук приложений.", "демка музыка аудио"),
            new("Качество и битрейт", "В настройках «Звук и видео» можно выбрать разрешение, частоту кадров и битрейт камеры и экрана. Выбранный режим задаёт верхний предел. Гостевая комната ограничена 720p и 30 FPS.", "1080p 720p fps кадры мегабиты"),
            new("Источники видео", "Выбери плитку камеры или экрана над областью просмотра. Возле имени источника видно разрешение и FPS, когда клиент получил замеры.", "смотреть входящее видео миниатюра"),
            new("В отдельное окно", "Открывает выбранный источник в своём окне. Его можно оставить открытым и выбрать другой источник в главном окне.", "демка полноэкранный f11 попап"),
            new("Прекратить или возобновить просмотр", "Кнопка над видео скрывает выбранный поток у тебя и меняется на «Возобновить просмотр». Возобновить просмотр можно той же кнопкой или нажатием на плитку источника.", "остановить смотреть видео пауза экономия")
        ]),
        new("Чат и участники",
        [
            new("Чат комнаты", "Нажми значок чата внизу, чтобы открыть панель. Введи сообщение и нажми стрелку отправки или Enter. Сообщение появится в текущей комнате.", "сообщения написать чат", Icon: "\uE8BD"),
            new("Звук сообщений", "В настройках можно задать громкость и включить тихий режим чата. Кнопка «Звук чата» в шапке чата меняет оповещения для текущей комнаты.", "уведомления чат громкость тихий"),
            new("Громкость участника и звук демонстрации", "Нажми правой кнопкой по карточке участника. Громкость голоса и демки регулируется отдельно для тебя. «Заглушить для меня» убирает голос, «Сбросить громкость» возвращает его к 100%.", "пкм звук человек тише громче мут"),
            new("Профиль и «Толкнуть»", "Правой кнопкой по карточке участника открой его меню. «Профиль» показывает дату регистрации и юзернеймы, если они доступны. «Толкнуть» отправляет ему оповещение.", "пкм ник ники пнуть толчок уведомление")
        ]),
        new("Аккаунт и настройки",
        [
            new("Вход, регистрация и пароль", "На экране входа введи логин или почту. «Создать аккаунт» проведёт через подтверждение почты и выбор ника. «Забыл пароль?» открывает восстановление по почте.", "регистрация профиль вход сброс e-mail"),
            new("Двухфакторная защита", "В разделе «Аккаунт» нажми «Настроить двухфакторную защиту». Добавь SyroTro в приложение с одноразовыми кодами по QR и сохрани резервные коды.", "2fa totp authenticator пароль безопасность"),
            new("Юзернеймы и профиль", "Одноимённая кнопка в разделе «Аккаунт» откроет настройки профиля в браузере.", "никнейм web имя в комнате"),
            new("Активные сеансы", "В разделе «Аккаунт» посмотри, где выполнен вход. «Завершить» закрывает выбранный сеанс. «Выйти на всех устройствах» завершает и текущий вход.", "устройства компьютеры телефон выход"),
            new("Выйти из аккаунта", "Кнопка в разделе «Аккаунт» завершает текущий вход и закрывает клиент.", "сеанс выход сменить пользователя"),
            new("Темы и звуки", "«Темы» в левой колонке меняют оформление. В настройках «Оформление» можно включить звуки входа, выхода и других событий или настроить их громкость.", "дизайн цвета тема оповещения"),
            new("Поиск по настройкам", "Введи название функции в верхней строке настроек. Нажми на найденную кнопку, чтобы перейти к нужному управлению.", "найти настройки")
        ]),
        new("Качество и обновления",
        [
            new("Качество звонка", "Нажми на статус подключения с пингом в правом верхнем углу. В звонке там видны доступные замеры медиазадержки, джиттера и потерь.", "пинг сеть лаги задержка rtt"),
            new("Сейчас лагало", "В карточке качества звонка нажми эту кнопку в момент сбоя. Если сервер подтвердит запись, SyroTro покажет время и номер отметки.", "лагает фризы демка grafana метка"),
            new("Открыть логи", "Кнопка в настройках открывает журнал демонстраций. Флажок рядом включает автоматическую отправку замеров демонстрации в SyroTro.", "журнал диагностика отправка логов"),
            new("Баги и предложения", "Открой форму в левой колонке. Опиши баг или идею и нажми «Отправить анонимно».", "отзыв ошибка обратная связь"),
            new("Проверить обновления", "Нажми кнопку в настройках или открой уведомление об обновлении вверху. Посмотри список изменений, скачай выпуск и нажми «Перезапустить и обновить». Перезапуск завершает текущий звонок.", "версия патч апдейт changelog")
        ]),
        new("Горячие клавиши",
        [
            new("Быстрый переход в комнату", "В главном окне открой поиск комнат, введи часть названия и нажми Enter для входа в первое совпадение. Esc закрывает поиск.", "канал hotkey поиск", "Ctrl+K"),
            new("Переключить микрофон", microphoneHotkeyRegistered
                ? "Работает в звонке, в том числе в игре. В Push-to-Talk включает или отключает передачу по удержанию."
                : "F9 недоступна в этом запуске SyroTro. В звонке работает кнопка «Микрофон».", "mute мут размут hotkey", "F9"),
            new("Говорить по удержанию", "В настройках «Звук и видео» выбери Push-to-Talk. Удерживай показанную клавишу, чтобы говорить. Нажми на имя клавиши рядом с режимом, чтобы переназначить. Esc отменяет назначение.", "ptt микрофон f8 hotkey", talkKey),
            new("Отправить сообщение", "Когда курсор в поле чата комнаты, Enter отправляет сообщение.", "чат hotkey", "Enter"),
            new("Полноэкранный просмотр", "В отдельном окне видео F11 включает и выключает полноэкранный режим. Esc возвращает обычное окно.", "демка экран esc fullscreen hotkey", "F11"),
            new("Закрыть окно подсказки", "Esc закрывает памятку или окно обновления, если оно в фокусе.", "escape справка клавиши hotkey", "Esc")
        ])
    ];

    /// <summary>
    /// Entries is replaced, not mutated, when filtering, through the record's `with` copy.
    /// </summary>
    private sealed record GuideTopic(string Title, GuideEntry[] Entries);
    /// <summary>
    /// Keywords defaults to empty and adds nothing to the search text. Shortcut and Icon stay null
    /// when not given.
    /// </summary>
    private sealed record GuideEntry(string Title, string Description, string Keywords = "", string? Shortcut = null, string? Icon = null);
}
