/*
 * Reads the service catalogue, the service folder tree, the service categories and the services a
 * patient has ordered from the SQL database, and maps the DataTable rows into model objects. Each
 * public method logs on entry and runs its queries through the shared Database. On failure it logs
 * the message and rethrows, so callers see the original exception. GetServices pairs a count query
 * with a page query that share one filter and one parameter set. GetServiceFolders builds its list
 * in stages and tracks loaded IDs, so later stages add only what is still missing.
 */
using System.Data;
using PriteNix.ident.Models;

namespace PriteNix.ident;

public class ServicesService(Database db, Logger log)
{
    private readonly Database _db = db ?? throw new ArgumentNullException(nameof(db));
    private readonly Logger   _log = log ?? throw new ArgumentNullException(nameof(log));

    /// <summary>
    /// Returns the number of matching services before paging, together with the requested page.
    /// When from is given, a service matches if the item itself, or any of its price or content
    /// rows, changed at or after that moment. With a limit of 0 or less, offset is ignored and all
    /// matching rows come back in no set order.
    /// </summary>
    public (int total, List<Service> services) GetServices(DateTime? from = null, int limit = 0, int offset = 0)
    {
        _log.DoLog($"GetServices{(from ==null ?"" :$" (from={from:yyyy-MM-dd HH:mm:ss})")}");
        try
        {
            var prm = Array.Empty<Microsoft.Data.SqlClient.SqlParameter>();
            var filter = "";
            if (from != null)
            {
                filter = " WHERE (si.[DateTimeChanged] >= @from" +
                         " OR EXISTS (SELECT 1 FROM ServiceItemPrices p WHERE p.[ID_ServiceItems] = si.[ID]" +
                         "            AND p.[DateTimeChanged] >= @from)" +
                         " OR EXISTS (SELECT 1 FROM ServiceItemContents c WHERE c.[ID_ServiceItems] = si.[ID]" +
                         "            AND c.[DateTimeChanged] >= @from))";
                // The same parameter array feeds both the count and the page query, because both
                // append the same filter text.
                prm = new[] { new Microsoft.Data.SqlClient.SqlParameter("@from", from.Value) };
            }

            string limitClause = "";
            if (limit > 0)
            {
                // OFFSET/FETCH needs an ORDER BY, so pages follow ascending ID. Example: limit 50
                // and offset 100 return the 101st to 150th services by ID.
                limitClause = $" ORDER BY si.[ID] ASC OFFSET {offset} ROWS FETCH NEXT {limit} ROWS ONLY";
            }

            // Count
            var cntSql = """
                         SELECT COUNT(*) FROM ServiceItems si
                         OUTER APPLY (SELECT TOP 1 sip.[Price], spg.[Name] AS PriceGroup, spg.[ID] AS PriceGroupID
                                      FROM ServiceItemPrices sip
                                      INNER JOIN ServicePriceGroups spg ON spg.[ID] = sip.[ID_ServicePriceGroups]
                                      WHERE sip.[ID_ServiceItems] = si.[ID]
                                        AND ((sip.[DateTimeFrom] <= CURRENT_TIMESTAMP AND sip.[DateTimeTo] >= CURRENT_TIMESTAMP)
                                            OR sip.[DateTimeTo] IS NULL)
                                      ORDER BY sip.[DateTimeFrom] DESC, sip.[ID] DESC) sip
                         OUTER APPLY (SELECT TOP 1 sic.[ID_ServiceGroups] AS FolderId, sic.[Code] AS Code
                                      FROM ServiceItemContents sic
                                      WHERE sic.[ID_ServiceItems] = si.[ID]
                                      ORDER BY sic.[ID] DESC) sic
                         OUTER APPLY (SELECT TOP 1 1 AS Flag
                                      FROM ServiceItemContents act
                                      WHERE act.[ID_ServiceItems] = si.[ID]
                                        AND (act.[DateTimeTo] IS NULL OR act.[DateTimeTo] > CURRENT_TIMESTAMP)) act
                         """ + filter;
            // The count repeats the page query's APPLY clauses so the filter runs over the same
            // row set. Each APPLY is OUTER and yields at most one row, so the count equals the
            // number of matching service items.
            var total = _db.GetCount(cntSql, prm);

            // Page
            var sql = """
                      SELECT si.[ID], si.[Name], sip.[Price], sip.[PriceGroup], sip.[PriceGroupID],
                             ISNULL(sic.[FolderId], 0)          AS FolderId,
                             sic.[Code]                        AS Code,
                             CASE WHEN act.[Flag] IS NULL THEN 0 ELSE 1 END AS HasActivePlacement,
                             sf.[ID_ServiceCategories] AS ServiceCategory
                      FROM ServiceItems si
                      OUTER APPLY (SELECT TOP 1 sip.[Price], spg.[Name] AS PriceGroup, spg.[ID] AS PriceGroupID
                                   FROM ServiceItemPrices sip
                                   INNER JOIN ServicePriceGroups spg ON spg.[ID] = sip.[ID_ServicePriceGroups]
                                   WHERE sip.[ID_ServiceItems] = si.[ID]
                                     AND ((sip.[DateTimeFrom] <= CURRENT_TIMESTAMP AND sip.[DateTimeTo] >= CURRENT_TIMESTAMP)
                                         OR sip.[DateTimeTo] IS NULL)
                                   ORDER BY sip.[DateTimeFrom] DESC, sip.[ID] DESC) sip
                      OUTER APPLY (SELECT TOP 1 sic.[ID_ServiceGroups] AS FolderId, sic.[Code] AS Code
                                   FROM ServiceItemContents sic
                                   WHERE sic.[ID_ServiceItems] = si.[ID]
                                   ORDER BY sic.[ID] DESC) sic
                      OUTER APPLY (SELECT TOP 1 1 AS Flag
                                   FROM ServiceItemContents act
                                   WHERE act.[ID_ServiceItems] = si.[ID]
                                     AND (act.[DateTimeTo] IS NULL OR act.[DateTimeTo] > CURRENT_TIMESTAMP)) act
                      LEFT JOIN ServiceFolders sf ON sf.[ID] = sic.[FolderId]
                      """ + filter + limitClause;
            // For each service, the price APPLY takes the price row valid now or open-ended,
            // latest DateTimeFrom first and then highest ID. The content APPLY takes the content
            // row with the highest ID for folder and code. The act APPLY only tests whether any
            // content row is open or ends in the future, and the folder join supplies the
            // category.
            var dt = _db.Query(sql, prm);
            var list = new List<Service>();
            // An empty result leaves the list empty and skips the success log entry.
            if (dt.Rows.Count > 0)
            {
                _log.DoLog("Получен список услуг");
                // Columns that come from an OUTER APPLY or the LEFT JOIN can be NULL, so they fall
                // back to 0 or an empty string. FolderId and HasActivePlacement are read as plain
                // int because the SQL already turns them into 0 or 1.
                list = dt.AsEnumerable().Select(row => new Service
                {
                    ID = row.Field<int>("ID"),
                    Name = row.Field<string>("Name") ?? string.Empty,
                    Price = row.Field<decimal?>("Price") ?? 0,
                    PriceGroupID = row.Field<int?>("PriceGroupID") ?? 0,
                    PriceGroup = row.Field<string>("PriceGroup") ?? string.Empty,
                    ServiceCategory = row.Field<int?>("ServiceCategory") ?? 0,
                    FolderId = row.Field<int>("FolderId"),
                    Code = row.Field<string>("Code") ?? string.Empty,
                    HasActivePlacement = row.Field<int>("HasActivePlacement") != 0
                }).ToList();
            }
            return (total, list);
        }
        catch (Exception ex)
        {
            _log.DoLog("Ошибка при получении услуг: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Builds a flat folder list in three stages: folders with an open placement, then folders that
    /// hold services but have no open placement, then the ancestors of anything already loaded. The
    /// list order follows those stages, and a ParentId of 0 means no parent was recorded.
    /// </summary>
    public List<ServiceFolder> GetServiceFolders()
    {
        _log.DoLog("GetServiceFolders");
        try
        {
            var folders = new List<ServiceFolder>();
            var byId    = new Dictionary<int, ServiceFolder>();
            // All three stages share this lambda. Through byId the first row seen for an ID wins,
            // so later stages never overwrite or duplicate a folder.
            var addFolder = (System.Data.DataRow row) =>
                {
                    var id = row.Field<int>("ID");
                    if (byId.ContainsKey(id)) return;
                    var f = new ServiceFolder
                    {
                        ID       = id,
                        Name     = row.Field<string>("Name") ?? string.Empty,
                        Archive  = row.Field<bool>("Archive"),
                        ParentId = row.Field<int>("ParentId"),
                        Order    = row.Field<int>("Ord"),
                        Level    = row.Field<int>("Level")
                    };
                    byId[id] = f;
                    folders.Add(f);
                };
            // Folders with an active placement
            {
                // Open placement rows are those whose DateTimeTo is NULL, and one folder can
                // appear in several of them.
                var sql = """
                          SELECT sf.[ID], sf.[Name], sf.[Archive],
                                 ISNULL(sfc.[LevelCache], 0) AS [Level],
                                 ISNULL(sfc.[ID_ServiceFoldersParent], 0) AS [ParentId],
                                 ISNULL(sf.[Order], 0) AS [Ord]
                          FROM [ServiceFolderContents] sfc
                          INNER JOIN [ServiceFolders] sf ON sf.[ID] = sfc.[ID_ServiceFolders]
                          WHERE sfc.[DateTimeTo] IS NULL
                          """;
                var dt   = _db.Query(sql);
                if (dt.Rows.Count > 0)
                {
                    _log.DoLog("Получен список директорий сервисов");
                    // Keeps one row per folder, the one with the lowest Level, so a folder placed
                    // under several parents takes its level and parent from that row.
                    foreach (var row in dt.AsEnumerable().GroupBy(r => r.Field<int>("ID"))
                                          .Select(g => g.OrderBy(r => r.Field<int>("Level")).ThenBy(r => r.Field<int>("ID")).First()))
                        addFolder(row);
                }
            }

            // Folders that hold services but have no active placement
            {
                // Without an open placement, level and parent come from the placement row with the
                // highest ID, or are 0 when the folder has no placement row at all.
                var sql = """
                          SELECT sf.[ID], sf.[Name], sf.[Archive],
                                 ISNULL(sfc.[LevelCache], 0) AS [Level],
                                 ISNULL(sfc.[ID_ServiceFoldersParent], 0) AS [ParentId],
                                 ISNULL(sf.[Order], 0) AS [Ord]
                          FROM [ServiceFolders] sf
                          OUTER APPLY (SELECT TOP 1 x.[LevelCache], x.[ID_ServiceFoldersParent]
                                       FROM [ServiceFolderContents] x
                                       WHERE x.[ID_ServiceFolders] = sf.[ID]
                                       ORDER BY x.[ID] DESC) sfc
                          WHERE EXISTS (SELECT 1 FROM [ServiceItemContents] sic
                                        WHERE sic.[ID_ServiceGroups] = sf.[ID])
                            AND NOT EXISTS (SELECT 1 FROM [ServiceFolderContents] a
                                            WHERE a.[ID_ServiceFolders] = sf.[ID] AND a.[DateTimeTo] IS NULL)
                          """;
                var dt = _db.Query(sql);
                // NOT EXISTS keeps first-stage folders out of these rows, and addFolder would skip
                // any ID it has already seen.
                foreach (var row in dt.AsEnumerable()) addFolder(row);
            }

            // Parent folders not loaded yet, up to 10 levels up
            for (var level = 0; level < 10; level++)
            {
                // Each round asks only for parents that loaded folders point to but that are not
                // yet in byId. Newly added parents feed the next round, so each round climbs one
                // level and ten rounds cap the depth.
                var parentIds = folders.Select(f => f.ParentId).Where(id => id > 0 && !byId.ContainsKey(id)).Distinct().ToList();
                if (parentIds.Count == 0) break;
                // The IN list is the integer IDs joined by commas, for example 4,17,9.
                var inList = string.Join(",", parentIds);
                var sql = """
                          SELECT sf.[ID], sf.[Name], sf.[Archive],
                                 ISNULL(sfc.[LevelCache], 0) AS [Level],
                                 ISNULL(sfc.[ID_ServiceFoldersParent], 0) AS [ParentId],
                                 ISNULL(sf.[Order], 0) AS [Ord]
                          FROM [ServiceFolders] sf
                          OUTER APPLY (SELECT TOP 1 x.[LevelCache], x.[ID_ServiceFoldersParent]
                                       FROM [ServiceFolderContents] x
                                       WHERE x.[ID_ServiceFolders] = sf.[ID]
                                       ORDER BY x.[ID] DESC) sfc
                          WHERE sf.[ID] IN (
                          """ + inList + ")";
                var dt = _db.Query(sql);
                var any = false;
                foreach (var row in dt.AsEnumerable())
                {
                    if (byId.ContainsKey(row.Field<int>("ID"))) continue;
                    addFolder(row);
                    any = true;
                }
                // Stops early when none of the requested parents exist; otherwise every round
                // would ask for the same IDs again.
                if (!any) break;
            }

            return folders;
        }
        catch (Exception ex)
        {
            _log.DoLog("Ошибка при получении папок услуг: " + ex.Message);
            throw;
        }
    }

    public List<ServiceCategory> GetServiceCategories()
    {
        _log.DoLog("GetServiceCategory");
        try
        {
            // Reads every category, with no filter and no order.
            var sql = @"SELECT [ID],[Name] FROM ServiceCategories";
            var dt  = _db.Query(sql);
            var list = new List<ServiceCategory>();
            if (dt.Rows.Count > 0)
            {
                _log.DoLog("Получен список категорий");
                list = dt.AsEnumerable().Select(row => new ServiceCategory
                {
                    ID   = row.Field<int>("ID"),
                    Name = row.Field<string>("Name") ?? string.Empty
                }).ToList();
            }
            return list;
        }
        catch (Exception ex)
        {
            _log.DoLog("Ошибка при получении категорий услуг: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Lists the distinct combinations of service, price and price group across all of the
    /// patient's orders, so a service ordered at two prices appears twice. Only ID, name, price and
    /// price group are filled here.
    /// </summary>
    public List<Service> GetPatientServices(int patientId)
    {
        _log.DoLog($"Получение услуг пациента ID: {patientId}");
        try
        {
            var sql = @"SELECT DISTINCT si.ID, si.Name, sip.Price, spg.Name as PriceGroup, spg.ID as PriceGroupID
                       FROM Orders o
                       INNER JOIN OrderServiceRelation osr ON o.ID = osr.ID_Orders
                       INNER JOIN ServiceItemPrices sip ON sip.ID = osr.ID_ServicePrices
                       INNER JOIN ServiceItemContents sic ON osr.ID_ServiceCodes = sic.ID
                       INNER JOIN ServiceItems si ON sic.ID_ServiceItems = si.ID
                       INNER JOIN ServicePriceGroups spg ON spg.ID = sip.ID_ServicePriceGroups
                       WHERE o.ID_Patients = @patientId";
            var prm = new[] { new Microsoft.Data.SqlClient.SqlParameter("@patientId", patientId) };
            var dt  = _db.Query(sql, prm);
            var list = new List<Service>();
            if (dt.Rows.Count > 0)
            {
                // PriceGroupID is read as a non-null int because the inner join to price groups
                // supplies it on every row.
                list = dt.AsEnumerable().Select(row => new Service
                {
                    ID = row.Field<int>("ID"),
                    Name = row.Field<string>("Name") ?? string.Empty,
                    Price = row.Field<decimal?>("Price") ?? 0,
                    PriceGroupID = row.Field<int>("PriceGroupID"),
                    PriceGroup = row.Field<string>("PriceGroup") ?? string.Empty
                }).ToList();
            }
            return list;
        }
        catch (Exception ex)
        {
            _log.DoLog($"Ошибка при получении услуг пациента {patientId}: {ex.Message}");
            throw;
        }
    }
}
