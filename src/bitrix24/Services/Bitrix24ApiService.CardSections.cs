/*
 * Rebuilds the Bitrix24 contact card layout so that a given set of user fields sits together in
 * one section of its own, placed after every other section. EnsureContactCardSectionAsync keeps
 * only field codes the portal reports, reads the current sections through GetCardSectionsAsync,
 * removes those fields from every other section, and posts the whole layout back as indexed form
 * data. It then reads the layout again to check the result. ParseCardSections is the shared parser
 * for contact and item card configurations; it throws on a portal error or an unexpected shape,
 * and the caller turns that into a false result. The nested classes are plain data holders.
 */
using Logger = PriteNix.Logger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriteNix.amocrm.Services;
using PriteNix.amocrm.Models;
using PriteNix.bitrix24.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace PriteNix.bitrix24.Services
{
    /// <summary>
    /// Реализация ICrmService для Битрикс24.
    /// </summary>
    public partial class Bitrix24ApiService : ICrmService
    {
        #region создание своей группы полей в карточке контакта

        /// <summary>
        /// Ставит в карточке контакта свою группу полей: наши поля убираются из чужих секций,
        /// чужие секции сохраняются, своя секция ставится последней.
        /// </summary>
        public async Task<bool> EnsureContactCardSectionAsync(
            Bitrix24Integration integration,
            Dictionary<string, string> fieldCodes)
        {
            // Both values come from the integration prefix. The name is what identifies our
            // section, compared case-insensitively, both in the current layout and on the re-read.
            var sectionName = ContactFieldCatalog.BuildSectionName(integration.Prefix);
            var sectionTitle = ContactFieldCatalog.BuildSectionTitle(integration.Prefix);

            // The returned map is keyed by the field codes that exist on the portal. Only those
            // codes go into the section, with duplicates removed case-insensitively and ordered by
            // SortOf.
            var existing = await GetContactUserFieldIdsAsync();

            // Только поля, реально существующие на портале.
            var elements = fieldCodes.Values
                .Where(existing.ContainsKey)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(code => SortOf(code, fieldCodes))
                .ToList();

            // With nothing to place, the method returns before any call that reads or writes the
            // card.
            if (elements.Count == 0)
            {
                //Полей пользователя на портале нет вовсе - пустую группу не создаём, она ничего не даст.
                _logger.DoLog($"Bitrix24: группа {sectionTitle} не создана - на портале нет ни одного поля базы", Logger.Types.INFO);
                return false;
            }

            // Any exception from reading, writing or parsing is logged below and turned into
            // false, so callers only ever see a boolean.
            try
            {
                //Чужие вкладки переносим в порядке, в котором портал их возвращает,
                //свою ставим последней.

                var current = await GetCardSectionsAsync();

                // The write below sends the full list of sections. If the read came back empty,
                // that list would hold only our section, so the method stops here instead.
                if (current.Count == 0)
                {
                    //Пока секций мы не прочитали - лезть в настройку не имеем права.
                    _logger.DoLog($"Bitrix24: секции карточки контакта не прочитаны - секцию '{sectionTitle}' не меняю, " +
                        $"чтобы не затереть настройки карточки клиента", Logger.Types.INFO);
                    return false;
                }

                // A case-insensitive set, so element names in other sections match field codes
                // whatever their letter case.
                var ourFields = new HashSet<string>(elements, StringComparer.OrdinalIgnoreCase);

                var others = new List<CardSection>();
                var moved = new List<string>();
                foreach (var section in current)
                {
                    // The old copy of our section is dropped and rebuilt from elements at the end.
                    // Anything in it that is not in elements is therefore removed.
                    if (string.Equals(section.Name, sectionName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // A copy keeps the section name and title, and each kept element keeps the
                    // OptionFlags it was read with.
                    var cleaned = new CardSection { Name = section.Name, Title = section.Title };
                    foreach (var element in section.Elements)
                    {
                        //Наши поля убираем из чужих секций - они переносятся в нашу группу.
                        if (ourFields.Contains(element.Name))
                        {
                            // Moved entries are used only in the log message.
                            moved.Add($"{element.Name} (из '{section.Name}')");
                            continue;
                        }

                        cleaned.Elements.Add(element);
                    }

                    // A section is posted even if every one of its elements was moved out, so it
                    // stays on the card empty.
                    others.Add(cleaned);
                }

                var @params = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("scope", "C")
                };
                // Each section gets index s and each element gets index e inside it. For example,
                // the first element of the second section becomes data[1][elements][0][name].
                for (var s = 0; s < others.Count; s++)
                {
                    @params.Add(new KeyValuePair<string, string>($"data[{s}][name]", others[s].Name));
                    @params.Add(new KeyValuePair<string, string>($"data[{s}][title]", others[s].Title));
                    @params.Add(new KeyValuePair<string, string>($"data[{s}][type]", "section"));
                    for (var e = 0; e < others[s].Elements.Count; e++)
                    {
                        @params.Add(new KeyValuePair<string, string>($"data[{s}][elements][{e}][name]", others[s].Elements[e].Name));
                        @params.Add(new KeyValuePair<string, string>($"data[{s}][elements][{e}][optionFlags]", others[s].Elements[e].OptionFlags));
                    }
                }

                // Using others.Count as the index puts our section last. For example, with three
                // other sections (indices 0 to 2), ours is sent as data[3].
                var t = others.Count;
                @params.Add(new KeyValuePair<string, string>($"data[{t}][name]", sectionName));
                @params.Add(new KeyValuePair<string, string>($"data[{t}][title]", sectionTitle));
                @params.Add(new KeyValuePair<string, string>($"data[{t}][type]", "section"));
                for (var e = 0; e < elements.Count; e++)
                {
                    @params.Add(new KeyValuePair<string, string>($"data[{t}][elements][{e}][name]", elements[e]));
                    // Our elements are always sent with optionFlags "0". Flags read from the old
                    // copy of our section are not carried over.
                    @params.Add(new KeyValuePair<string, string>($"data[{t}][elements][{e}][optionFlags]", "0"));
                }

                // The response of the set call is not inspected. Success is judged only by the
                // re-read below.
                await PostFormAsync("crm.contact.details.configuration.set", @params);

                //Перечитываем карточку и проверяем, что наша секция на месте и чужие не потерялись.
                const string method = "crm.contact.details.configuration.get";
                var result = await PostFormAsync(method, new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("scope", "C")
                });
                var finalSections = ParseCardSections(result, method, "карточки контакта");
                var ours = finalSections.FirstOrDefault(s => string.Equals(s.Name, sectionName, StringComparison.OrdinalIgnoreCase));
                // The count is compared with current, which may already include our old section.
                // For example, 4 sections including ours become 3 others plus ours, still 4. Fewer
                // sections, or no section of ours, only triggers a warning.
                if (ours == null || finalSections.Count < current.Count)
                {
                    _logger.DoLog($"Bitrix24: ВНИМАНИЕ! после настройки карточки секций стало {finalSections.Count} " +
                        $"(было {current.Count}), наша секция '{sectionTitle}': {(ours == null ? "не найдена" : "на месте")} - " +
                        $"проверьте вёрстку карточки контакта", Logger.Types.INFO);
                }

                _logger.DoLog($"Bitrix24: группа полей '{sectionTitle}' настроена ({elements.Count} полей); " +
                    $"чужих секций сохранено: {others.Count}; " +
                    $"перенесено наших полей из других секций: {moved.Count}", Logger.Types.INFO);
                if (moved.Count > 0)
                    _logger.DoLog("Bitrix24: перенесены в '" + sectionTitle + "': " + string.Join("; ", moved), Logger.Types.INFO);
                // True is returned even when the warning above was logged.
                return true;
            }
            catch (Exception ex)
            {
                _logger.DoLog($"Bitrix24: не удалось создать группу '{sectionTitle}': {ex.Message}", Logger.Types.INFO);
                return false;
            }
        }

        /// <summary>Порядок элемента в карточке по его коду у пользователя, неизвестные - в конец.</summary>
        private static int SortOf(string fieldName, Dictionary<string, string> fieldCodes)
        {
            // Definitions are scanned in catalog order, and the Sort of the first one whose user
            // code equals fieldName is returned. A code that matches no definition gets
            // int.MaxValue, so it goes after every known field. Because OrderBy is stable, such
            // codes keep their input order.
            foreach (var def in ContactFieldCatalog.All)
            {
                if (fieldCodes.TryGetValue(def.Key, out var code) && string.Equals(code, fieldName, StringComparison.OrdinalIgnoreCase))
                    return def.Sort;
            }
            return int.MaxValue;
        }

        /// <summary>
        /// Читает разбивку карточки контакта по секциям.
        /// </summary>
        private async Task<List<CardSection>> GetCardSectionsAsync(string scope = "C")
        {
            const string method = "crm.contact.details.configuration.get";
            // Scope defaults to "C", the same value EnsureContactCardSectionAsync sends when it
            // writes the layout.
            var result = await PostFormAsync(method, new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("scope", scope)
            });

            return ParseCardSections(result, method, "карточки контакта");
        }

        /// <summary>
        /// Читает разбивку по секциям карточки элемента заданного entityTypeId,
        /// при указанной воронке - карточки этой воронки.
        /// </summary>
        private async Task<List<CardSection>> GetItemCardSectionsAsync(string entityTypeId, string scope = "C", string dealCategoryId = null)
        {
            const string method = "crm.item.details.configuration.get";
            var parameters = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("entityTypeId", entityTypeId),
                new KeyValuePair<string, string>("scope", scope)
            };
            // The deal category is added only when it is not blank. Without it, the request
            // carries just entityTypeId and scope.
            if (!string.IsNullOrWhiteSpace(dealCategoryId))
                parameters.Add(new KeyValuePair<string, string>("extras[dealCategoryId]", dealCategoryId));

            var result = await PostFormAsync(method, parameters);

            return ParseCardSections(result, method, BuildCardLabel(dealCategoryId));
        }

        private static string BuildCardLabel(string dealCategoryId)
        {
            // The label appears only in log messages. The exception text uses the method name
            // instead.
            return string.IsNullOrWhiteSpace(dealCategoryId)
                ? "карточки элемента (entityTypeId=2, воронка по умолчанию)"
                : $"карточки элемента (entityTypeId=2, воронка {dealCategoryId})";
        }

        /// <summary>
        /// Разбор ответа *.details.configuration.get. Если секции пришли массивом внутри массива,
        /// берётся первый элемент. Ошибка портала или неизвестный формат - исключение.
        /// </summary>
        private List<CardSection> ParseCardSections(Newtonsoft.Json.Linq.JObject content, string method, string what)
        {
            var sections = new List<CardSection>();
            // A portal error is checked before anything else. The message prefers
            // error_description and falls back to error.
            if (content["error"] != null)
            {
                //Конфигурация не получена - портал ответил ошибкой. Бросаем исключение.
                var description = content["error_description"]?.ToString() ?? content["error"]?.ToString();
                _logger.DoLog($"Bitrix24: конфигурация {what} не прочитана - портал ответил ошибкой: {description}", Logger.Types.INFO);
                throw new InvalidOperationException($"{method}: {description}");
            }

            // When result is an array whose first item is itself an array, such as [[{…},{…}]],
            // that inner array is used. Only the first item is checked.
            var result = content["result"];
            var resultArray = result as JArray;
            if (resultArray != null && resultArray.Count > 0 && resultArray[0] is JArray)
                result = resultArray[0];

            // A result that is an object or missing is treated as an unknown format. Up to 200
            // characters of it are logged, and then an exception is thrown.
            var sectionArray = result as JArray;
            if (sectionArray == null)
            {
                //Секций в ответе нет - неизвестный формат.
                var typeName = result?.Type.ToString() ?? "null";
                var preview = result?.ToString() ?? "";
                if (preview.Length > 200)
                    preview = preview.Substring(0, 200);
                _logger.DoLog($"Bitrix24: конфигурация {what} пришла в неизвестном формате " +
                    $"(тип result: {typeName}, начало: {preview}) - секцию не трогаю", Logger.Types.INFO);
                throw new InvalidOperationException($"{method}: неизвестный формат ответа (result: {typeName})");
            }

            foreach (var sectionToken in sectionArray)
            {
                // Sections without a name are skipped. A missing title falls back to the name.
                var name = sectionToken["name"]?.ToString() ?? string.Empty;
                if (string.IsNullOrEmpty(name))
                    continue;

                var section = new CardSection
                {
                    Name = name,
                    Title = sectionToken["title"]?.ToString() ?? name
                };

                // A section whose elements field is missing or not an array is still added, with
                // no elements. Elements without a name are skipped, and a missing optionFlags
                // becomes "0".
                if (sectionToken["elements"] is JArray elements)
                    foreach (var rawElement in elements)
                    {
                        var elementName = rawElement["name"]?.ToString();
                        if (string.IsNullOrEmpty(elementName))
                            continue;

                        section.Elements.Add(new CardElement
                        {
                            Name = elementName,
                            OptionFlags = rawElement["optionFlags"]?.ToString() ?? "0"
                        });
                    }

                sections.Add(section);
            }

            // The log lists the section names in the order the portal returned them, which is also
            // the order they are written back in.
            _logger.DoLog($"Bitrix24: {what} - прочитано секций: {sections.Count} " +
                $"({string.Join(", ", sections.Select(s => s.Name))})", Logger.Types.INFO);
            return sections;
        }

        #endregion

        public class CatalogSectionInfo
        {
            public int Id { get; set; }
            public int ParentId { get; set; }
            public int Sort { get; set; }
            public string Name { get; set; } = string.Empty;
            public string XmlId { get; set; } = string.Empty;
            /// <summary>
            /// Active is held as a string flag and defaults to "Y".
            /// </summary>
            public string Active { get; set; } = "Y";
        }

        public class CatalogProductPropertyInfo
        {
            public int Id { get; init; }
            public bool Multiple { get; init; }
            /// <summary>
            /// The key is built from Id. For example, Id 15 gives "property15".
            /// </summary>
            public string FieldKey => $"property{Id}";
            /// <summary>
            /// The code is appended only when present. For example, Name "Color" with Code "COLOR"
            /// gives "Color (COLOR)", and with an empty Code just "Color".
            /// </summary>
            public string Label => string.IsNullOrEmpty(Code) ? Name : $"{Name} ({Code})";
            /// <summary>
            /// True only for PropertyType "S" in either letter case, and only when the property is
            /// not multiple.
            /// </summary>
            public bool IsStringSingle => string.Equals(PropertyType, "S", StringComparison.OrdinalIgnoreCase) && !Multiple;
            public string Name { get; init; } = string.Empty;
            public string Code { get; init; } = string.Empty;
            public string PropertyType { get; init; } = string.Empty;
            public string UserType { get; init; } = string.Empty;
        }

        public class LeadInfo
        {
            public int Id;
            public int ContactId;
            public string OriginId = string.Empty;
            public string StatusId = string.Empty;
            public string Title = string.Empty;
        }

        public class ContactUserFieldInfo
        {
            public int Id { get; init; }
            public bool Multiple { get; init; }
            public string UserTypeId { get; init; } = string.Empty;
        }

        public sealed class FieldPresenceReport
        {
            public bool SectionMissing { get; set; }
            /// <summary>
            /// The report counts as a problem when any of the three lists is non-empty or the
            /// section is missing.
            /// </summary>
            public bool HasProblems => MissingKeys.Count > 0 || UnresolvedManualKeys.Count > 0 || SectionMissing || SectionMissingFields.Count > 0;
            public List<string> MissingKeys { get; } = new List<string>();
            public List<string> UnresolvedManualKeys { get; } = new List<string>();
            public List<string> SectionMissingFields { get; } = new List<string>();
        }

        public class CardElement
        {
            public string Name { get; set; } = string.Empty;
            /// <summary>
            /// OptionFlags is kept as the raw string and defaults to "0", the same default
            /// ParseCardSections uses when the field is absent.
            /// </summary>
            public string OptionFlags { get; set; } = "0";
        }

        public class CardSection
        {
            public string Name { get; set; } = string.Empty;
            public string Title { get; set; } = string.Empty;
            /// <summary>
            /// Elements starts as an empty list, so ParseCardSections and
            /// EnsureContactCardSectionAsync can add to it without a null check.
            /// </summary>
            public List<CardElement> Elements { get; set; } = new List<CardElement>();
        }
    }
}
