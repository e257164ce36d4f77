using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using PriteNix.Services;
using PriteNix.Models;
using Microsoft.AspNetCore.Components.Web;
using System.Text.Json;
namespace PriteNix.Components.Pages
{
    [Authorize]
    [Route("/settings")]
    public partial class Settings : ComponentBase
    {
        /// <summary>
        /// A new page instance always opens on the connection tab.
        /// </summary>
        private SettingsTab activeTab = SettingsTab.Connection;

        // Состояние Битрикс
        private bool isBitrixValid;
        /// <summary>
        /// Both flags start false, so the portal counts as unchecked until a test sets
        /// isBitrixValid.
        /// </summary>
        private bool isTestingBitrix;

        // Pipeline для обращений
        private int selectedPipelineId;

        // Pipeline для записей врачей
        private int receptionPipelineId;

        // Pipeline для повторных записей
        private int repeatReceptionPipelineId;

        // Ответственные для новых сделок (первичные и повторные записи)
        private int receptionPrimaryAssignedUserId;
        private int receptionRepeatAssignedUserId;

        // Ответственный для контактов пациентов
        private int contactAssignedUserId;

        private bool receptionTimelineActivity;

        // Ответственный по умолчанию
        private int defaultObserverUserId = 827;

        // Загрузка списка пользователей портала
        private bool isLoadingPortalUsers;

        // Состояние регистрации виджета
        private DateTime? widgetRegisteredAt;
        /// <summary>
        /// widgetRegisteredAt stays null and widgetStatusOk stays false until a registration status
        /// is recorded.
        /// </summary>
        private bool widgetStatusOk;
        private bool isWidgetBusy;

        // Export flags
        private bool exportTreatmentPlans;
        private bool exportReceptions;
        private bool reUploadReceptions;
        private bool exportManualTickets;

        // Лиды
        private int leadAssignedUserId;
        private bool isCreatingLeadFields;
        private bool leadFieldsHaveErrors;

        // Тип сущности для первичной записи
        private PrimaryReceptionMode primaryReceptionMode = PrimaryReceptionMode.DealOnly;

        // Поля лидов для записей врачей
        private bool isCreatingReceptionLeadFields;
        private bool receptionLeadFieldsHaveErrors;

        // Создание полей
        private bool isCreatingBitrixFields;
        private bool createFieldsOk;

        // Сохранение маппинга
        private bool isSavingBitrixMapping;
        private bool mappingSaveOk;
        private bool isMappingDirty;
        private bool isRefreshingBitrixFields;

        /// <summary>
        /// Keys name the field roles and are matched case-sensitively, so renaming a key loses its
        /// field code. Values are the starting portal field codes.
        /// </summary>
        private Dictionary<string, string> bitrixDealUserFieldCodes = new()
        {
            { "departmentFieldCode", "UF_CRM_1771002156600" },
            { "cabinetFieldCode", "UF_CRM_1771002106889" },
            { "treatmentFieldCode", "UF_CRM_1771002195934" },
            { "durationFieldCode", "UF_CRM_1771002247176" },
            { "patientCommentFieldCode", "UF_CRM_1771002281344" },
            { "dentistCommentFieldCode", "UF_CRM_1771002313735" },
            { "receptionsSyncResultFieldCode", "UF_CRM_RECEPTIONS_SYNC_RESULT" }
        };

        // Маппинг полей сделки
        private bool isSavingDealMapping;
        private bool isRefreshingDealFields;

        // Пользовательские поля (портал)
        private Dictionary<string, string> bitrixUserFieldCodes = new()
        {
            { "treatmentPlanFieldCode", "UF_USR_1769699522557" },
            { "authorFieldCode", "UF_USR_1769699485774" },
            { "treatmentName", "UF_USR_1769702577640" },
            { "treatmentPrice", "UF_USR_1769702603549" },
            { "treatmentDiscountPrice", "UF_USR_1769702607621" },
            { "treatmentComment", "UF_USR_1769702542767" }
        };

        // Синхронизация полей (платежи)
        private bool exportPaidAmount;

        // Подключение
        private bool isConnectionValid;
        /// <summary>
        /// As with the portal, the connection counts as unchecked until isConnectionValid is set.
        /// </summary>
        private bool isTestingConnection;
        private bool isLoading;
        private bool isReloadingPortal;
        private bool syncstate;
    }
}
