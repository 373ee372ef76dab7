/*
 * Looks up fixed user-facing messages by key in Russian or English and localizes piece names. Get
 * picks the Russian text only when a Localization instance exists and its selected language is
 * exactly "Russian"; every other language, and the case with no instance, gets English. A key
 * missing from the table is returned unchanged, so an unknown key shows up as the key itself.
 */
using System.Collections.Generic;

namespace BuildPieceSwap {
    /// <summary>
    /// Holds no language state: every lookup reads the current language again, so a language change
    /// applies on the next call.
    /// </summary>
    internal static class Texts {
        /// <summary>
        /// Each key maps to a Russian and an English form; the table covers input hints, upgrade
        /// outcomes, server and catalogue checks, station, distance and access failures, snapshot
        /// mismatches, and the "cost" and "return" prefixes, which end in ": " so an amount can
        /// follow directly.
        /// </summary>
        private static readonly Dictionary<string, (string Russian, string English)> messages = new Dictionary<string, (string, string)> {
            // The first two entries are short hint parts: the mouse button abbreviation and the
            // action word.
            ["hint_primary"] = ("ЛКМ", "LMB"),
            ["hint_upgrade"] = ("улучшить", "upgrade"),
            ["free_build"] = ("Без затрат ресурсов", "No resource cost"),
            ["empty"] = ("Нет проверенных вариантов замены", "No verified replacement available"),
            ["pending"] = ("Ожидание сервера", "Waiting for server"),
            ["server"] = ("Нужна та же версия мода на сервере и у игроков", "Server and players need the same mod version"),
            ["requirements"] = ("Нужны ресурсы и подходящая станция", "Resources and a suitable crafting station required"),
            ["resources"] = ("Не хватает ресурсов для новой детали", "Not enough resources for the new piece"),
            ["space"] = ("Освободите место для возврата ресурсов", "Make inventory space for returned materials"),
            ["save_failed"] = ("Не удалось сохранить персонажа, замена остановлена", "Character save failed; upgrade stopped"),
            ["inventory_changed"] = ("Инвентарь изменился, повторите замену", "Inventory changed; try again"),
            ["bad_recipe"] = ("Рецепт детали не поддерживается", "Unsupported piece recipe"),
            ["other_world"] = ("Для завершения замены вернитесь в исходный мир", "Return to the original world to settle the upgrade"),
            ["timeout"] = ("Сервер не ответил, ресурсы не списаны", "Server did not respond; no resources spent"),
            ["refused"] = ("Замена недоступна: проверьте доступ и расстояние", "Upgrade unavailable: check access and distance"),
            ["busy"] = ("Сначала нужно завершить предыдущую замену", "The previous upgrade must settle first"),
            ["catalogue"] = ("Каталог замен ещё не согласован с сервером", "Replacement catalogue is not agreed with the server"),
            ["actor_unavailable"] = ("Персонаж ещё не готов к замене", "Player is not ready for an upgrade"),
            ["source_missing"] = ("Исходная деталь изменилась или не загружена", "Source piece changed or is not loaded"),
            ["pair_unavailable"] = ("Сервер не подтверждает эту пару замены", "Server does not accept this replacement pair"),
            ["source_parented"] = ("Деталь закреплена на движущемся объекте", "Piece belongs to a parent object"),
            ["source_health"] = ("Исходная деталь уже разрушена", "Source piece has been destroyed"),
            ["distance"] = ("Подойдите ближе к детали", "Move closer to the piece"),
            ["access"] = ("Нет доступа: проверьте оберег", "No access: check the ward"),
            ["source_station"] = ("Для исходной детали нужна станция рядом", "Source piece requires a nearby crafting station"),
            ["target_station"] = ("Для новой детали нужна станция рядом", "New piece requires a nearby crafting station"),
            ["locked"] = ("Эта деталь занята незавершённой заменой", "This piece has an unsettled upgrade"),
            ["recovery"] = ("Ожидается восстановление исходной детали", "Waiting for the source piece to be restored"),
            ["snapshot_identity"] = ("Исходная деталь не соответствует каталогу", "Source piece does not match the catalogue"),
            ["snapshot_safety"] = ("Компоненты детали изменились после загрузки", "Piece components changed after loading"),
            ["snapshot_anchors"] = ("Точки привязки детали изменились", "Piece snap points changed"),
            ["snapshot_geometry"] = ("Коллайдеры детали отличаются от каталога", "Piece colliders differ from the catalogue"),
            ["snapshot_network"] = ("Сетевые свойства детали отличаются от каталога", "Piece network properties differ from the catalogue"),
            ["snapshot_recipe"] = ("Параметры детали отличаются от префаба", "Piece parameters differ from the prefab"),
            ["done"] = ("Деталь заменена, материалы возвращены", "Piece replaced; old materials returned"),
            ["refunded"] = ("Замена отменена, ресурсы возвращены", "Upgrade cancelled; resources returned"),
            ["cost"] = ("Стоимость: ", "Cost: "),
            ["return"] = ("Возврат: ", "Return: ")
        };
        /// <summary>
        /// Compared as the exact string "Russian"; without a Localization instance the property is
        /// false and English is used.
        /// </summary>
        private static bool Russian => Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Russian";
        /// <summary>
        /// For example, Get("busy") returns the busy message in the current language, while
        /// Get("nope") returns "nope".
        /// </summary>
        internal static string Get(string key) => messages.TryGetValue(key, out var entry) ? (Russian ? entry.Russian : entry.English) : key;
        /// <summary>
        /// Passes the piece's m_name token through the game's localization, so the result follows
        /// the selected language rather than this table.
        /// </summary>
        internal static string Name(Piece piece) => Localization.instance.Localize(piece.m_name);
    }
}
