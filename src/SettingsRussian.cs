/*
 * Maps a language and an id to Russian text for the settings screen. Words is the entry point: it
 * returns null unless the language is exactly "Russian" and the id is not null, and otherwise
 * passes the id to Say. Say splits the id at its first slash. Ids that begin with "title/" or
 * "description/" look up the rest as a "section/name" key in Settings and return one half of the
 * stored pair. Any other id is looked up whole in Other. A null result means there is no Russian
 * text for that id.
 */
using System;

namespace SteadyFrame
{
    /// <summary>
    /// Russian names and descriptions of the settings, plus the tab and group labels,
    /// looked up by id. They are used only when the language asked for is Russian.
    /// </summary>
    internal static class SettingsRussian
    {
        // Russian text for an id, or null for any other language or an unknown id.
        internal static readonly Func<string, string, string> Words = (language, id) =>
            language == "Russian" && id != null ? Say(id) : null;

        /// <summary>
        /// The leading space separates this sentence from the one it is joined to. The joining is
        /// done once, when the static tables are built, not on each lookup.
        /// </summary>
        const string AtOnce = " Действует сразу.";

        // Every setting's Russian name and description, by section and name.
        static readonly System.Collections.Generic.Dictionary<string, (string title, string description)> Settings =
            new System.Collections.Generic.Dictionary<string, (string title, string description)>
        {
            // Keys are the section, a slash, then the setting name, which is exactly what remains
            // of an id after its "title/" or "description/" prefix; for example, "title/1 -
            // General/Enabled" resolves to the first entry here. The match is ordinal and
            // case-sensitive, so spacing and the numeric section prefix must agree exactly.
            // Because the initializer uses indexer syntax, a repeated key would silently replace
            // the earlier entry rather than throw.
            ["1 - General/Enabled"] = ("Включено", "Включить SteadyFrame. Выключение останавливает всё, что может остановиться сразу;" +
                " остальное — после перезапуска. Запущенный выключенным, SteadyFrame ничего не меняет, и включение действует после перезапуска."),

            ["2 - Modules/Transitions"] = ("Переходы", "Быстрее порталы и входы в подземелья, с проверками прибытия игры; а также всё во вкладке «Мультиплеер»."),
            ["2 - Modules/Object streaming"] = ("Подгрузка объектов", "Как объекты мира создаются и убираются вокруг вас, в том числе ускоренное создание объектов" +
                " под экраном загрузки портала."),
            ["2 - Modules/Terrain"] = ("Земля", "Как строится и перестраивается земля, в том числе создание зон места назначения пачкой" +
                " под экраном загрузки портала."),
            ["2 - Modules/Structures"] = ("Постройки", "Не даёт проверять опору построек, пока объекты под ними ещё появляются."),
            ["2 - Modules/Grass"] = ("Трава", "Как трава перестраивается после изменений земли вокруг вас и поддерживается при движении без обхода каждого участка в каждом кадре."),
            ["2 - Modules/Housekeeping"] = ("Мелкие исправления", "Мелкие исправления, не меняющие результата: меньше мусора от столкновений" +
                " и данных объектов мира, экран загрузки, который мог висеть вечно, строки журнала, писавшиеся каждый кадр, сохранение мира, копирующее только записываемые объекты" +
                " (большая часть его паузы)."),
            ["2 - Modules/Mist emission lookups"] = ("Поиск областей тумана", "Туман Туманных земель заново читает положение каждой области тумана для каждой размещаемой" +
                " частицы. Вместо этого они читаются раз за обновление; размещаются те же частицы. Часть мелких исправлений. Действует сразу."),
            ["2 - Modules/Reuse collision data"] = ("Общий объект столкновений", "Разрешить Unity использовать для обратных вызовов столкновений один объект столкновения, а не создавать новый каждый раз." +
                " Игра их никогда не хранит; мод, который хранил бы, увидел бы его перезаписанным. Действует сразу."),

            ["3 - Transitions/Dungeon fade"] = ("Затемнение в подземельях", "Секунды затемнения при входе в подземелье и выходе из него, от 0 до 2. Экран темнеет за это время, вас переносят, пока он чёрный, и он светлеет за то же время." +
                " 0 — мгновенное переключение; в игре всё вместе около трёх секунд. На порталы не влияет."),
            ["3 - Transitions/Teleport cooldown"] = ("Перерыв между телепортами", "Секунды до следующего разрешённого телепорта, от 0,1 до 2. В игре — две; короткая пауза остаётся, чтобы одно нажатие не отправило вас сразу обратно" +
                " в портал, из которого вы вышли."),
            ["3 - Transitions/Narrow range while loading"] = ("Узкая область при загрузке", "Пока виден экран загрузки, создавать только область, которой ждёт прибытие (три на три сектора вместо пяти на пять)." +
                " Остальное создаётся после прибытия, так что дальняя растительность и постройки появляются в следующие секунды. Выключено — дольше экран загрузки, полный вид по прибытии."),
            ["3 - Transitions/Defer distant nature"] = ("Отложить дальнюю природу", "Пока виден экран загрузки, создавать постройки и всё, что нужно прибытию, раньше дальних камней, деревьев и кустов." +
                " Ничего не пропускается; остальная растительность появляется в следующие секунды, а не держит экран."),
            ["4 - Multiplayer/Early object delivery"] = ("Ранняя доставка объектов", "Клиентом — просить хоста присылать постройки, камни, деревья и правки земли места назначения портала, пока вы подходите к порталу;" +
                " существа и предметы следуют в порядке игры, после полов, на которых стоят. Хостом — делать это для игроков, которые просят. Нужен SteadyFrame (или FastLoading 0.5.0 и новее) и на хосте."),
            ["4 - Multiplayer/Send boost"] = ("Ускорение отправки", "Хостом — отправлять объекты мира игроку быстрее несколько секунд вокруг его перехода через портал. Игра отправляет около 200 КБ в секунду на игрока," +
                " сколько бы ни было пропускной способности; это поднимает в четыре раза. Только для игроков, у которых тоже стоит SteadyFrame или FastLoading."),

            ["5 - Object streaming/Skip idle passes"] = ("Пропуск пустых проходов", "Пропускать проход игры по созданию и удалению объектов, пока ничего из того, на что он смотрит, не изменилось." + AtOnce),
            ["5 - Object streaming/Unload by zone"] = ("Выгрузка по зонам", "Искать объекты для выгрузки по зонам, покинувшим область, а не проверять каждый загруженный объект." + AtOnce),
            ["5 - Object streaming/Dungeon spawn budget"] = ("Бюджет создания подземелий", "Сколько миллисекунд за кадр можно тратить на размещение комнат подземелий, чьи зоны только что загрузились, от 0 до 20, на все вместе (не меньше одной комнаты за кадр)." +
                " Игра размещает все комнаты за один кадр (рывки 40–110 мс у склепов и пещер); здесь они размещаются в порядке игры за несколько кадров, каждая такой же, какой её делает игра, и зона считается загружающейся," +
                " пока не встанет последняя. За экраном загрузки все комнаты размещаются сразу. 0 — как в игре." + AtOnce),

            ["6 - Grass/Rebuild budget"] = ("Бюджет перестройки", "Сколько миллисекунд за кадр можно тратить на перестройку травы после изменения земли (подгрузка постройки или вскопанного места, выход из подземелья), от 0 до 20." +
                " Ближняя трава первой; дальние участки держат старую траву на несколько кадров дольше, а затем получают ту же траву, что построила бы игра. За экраном загрузки ничего не видно, поэтому там перестройка не ограничивается." +
                " 0 — как в игре, всё за один кадр." + AtOnce),
            ["6 - Grass/Draw on the GPU"] = ("Рисовать на видеокарте", "Рисовать траву из памяти видеокарты. Трава каждого участка загружается один раз; какие участки видны и сколько каждого показывает затухание игры" +
                " с расстоянием, считает видеокарта, а каждый вид травы — один вызов отрисовки вместо одного на участок. Та же трава, пиксель в пиксель." +
                " На густой базе с травой до 200 м — на 1–2 мс основного потока и около 0,5 мс видеокарты меньше за кадр; около 50 МБ видеопамяти." +
                " Без поддержки вычислительных шейдеров остаётся способ игры." + AtOnce),
            ["6 - Grass/Lean draw pass"] = ("Лёгкий проход отрисовки", "Каждый кадр каждый участок травы спрашивает у движка, где камера и где сам участок. Вместо этого камера читается раз за кадр, а положение каждого участка запоминается;" +
                " та же трава рисуется так же." + AtOnce),
            ["6 - Grass/Reuse grass arrays"] = ("Повтор массивов травы", "Каждый новый участок травы выделяет 64 КБ на вид травы, а участки появляются и исчезают при движении, так что сборщик мусора запускается чаще. Вместо этого массивы удалённых участков используются снова" +
                " (очищенные, так что игра видит те же данные)." + AtOnce),

            ["8 - Terrain/Keep unchanged ground meshes"] = ("Сохранять сетки земли", "Когда подгружаемый или выгружаемый объект просит перестроить землю, но ни одна её высота не изменилась, сохранить сетки столкновений и отрисовки, а не строить те же заново." + AtOnce),
        };

        // Tab and group labels, by id.
        static readonly System.Collections.Generic.Dictionary<string, string> Other =
            new System.Collections.Generic.Dictionary<string, string>
        {
            ["tab/Transitions"] = "Переходы",
            ["tab/World"] = "Мир",
            ["group/Modules"] = "Модули",
            ["group/Multiplayer"] = "Мультиплеер",
            ["group/Object streaming"] = "Подгрузка объектов",
            ["group/Grass"] = "Трава",
            ["group/Terrain"] = "Земля",
        };

        /// <summary>
        /// Resolves an id that Words has already checked for null. Every failed lookup returns null
        /// instead of throwing.
        /// </summary>
        static string Say(string id)
        {
            // Only the first slash is used as the split. The rest may hold another slash, so
            // "description/3 - Transitions/Dungeon fade" gives the section "description" and the
            // name "3 - Transitions/Dungeon fade".
            int cut = id.IndexOf('/');
            // An id with no slash has no section and gets no text.
            if (cut < 0) return null;
            // An id ending in a slash yields an empty name, which matches no key.
            string section = id.Substring(0, cut), name = id.Substring(cut + 1);

            // Only these two prefixes go to Settings. Others, such as "tab" or "group", fall
            // through to Other.
            if (section == "title" || section == "description")
            {
                // An unknown setting name returns null for both its title and its description.
                if (!Settings.TryGetValue(name, out var said)) return null;
                return section == "title" ? said.title : said.description;
            }
            // Other is keyed by the full id, prefix included, so "tab/World" is looked up as
            // written.
            return Other.TryGetValue(id, out var text) ? text : null;
        }
    }
}
