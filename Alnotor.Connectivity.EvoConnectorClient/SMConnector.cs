/*
 * Holds the settings of a connector that exchanges files through a directory, laid out for editing
 * in a property grid through display-name, category, description and editor attributes. Most
 * string and integer settings swap an empty or zero value for a fixed default, both when it is
 * stored and when it is read, so callers never see the empty form. The timeout behaviour is kept
 * as an enum but shown and set as its name, and the version is read from the assembly.
 */
using System;
using System.Windows.Forms.Design;
using System.ComponentModel;
using Alnotor.Warehouse;
using Alnotor.Warehouse.Design;

namespace Alnotor.Connectivity.EvoConnectorClient
{
    [DisplayTypeName("Супермаг connector")]
    public class SMConnector : IConnector
    {
        #region Параметры
        [Description("Идентификатор")]
        /// <summary>
        /// Возвращает или устанавливает идентификатор экземпляра.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Browsable(false) keeps this runtime flag out of the property grid, so it is set only
        /// from code.
        /// </summary>
        [Browsable(false)]
        public bool Initialized { get; set; }

        /// <summary>
        /// Backing enum for the string TimeoutBehavaior property; until it is set it holds the
        /// enum's zero value.
        /// </summary>
        TimeoutBehavaior _timeoutBehavaior;

        [Browsable(false)]
        public bool Enabled { get; set; }

        [Description("Тайм-аут в миллисекундах, 0 - тайм-аут не используется")]
        [Browsable(false)]
        public int Timeout { get; set; }

        /// <summary>
        /// The editor and converter are named by assembly-qualified string, so the design assembly
        /// is loaded only when the designer resolves these names.
        /// </summary>
        [Editor("Alnotor.Warehouse.Design.TimeoutBehavaiorTypeEditor, Alnotor.MobileSMARTS.Design", typeof(System.Drawing.Design.UITypeEditor))]
        [TypeConverter("Alnotor.Warehouse.Design.TimeoutBehavaiorTypeConverter, Alnotor.MobileSMARTS.Design")]
        public string TimeoutBehavaior
        {
            get
            {
                return this._timeoutBehavaior.ToString();
            }
            set
            {
                // Enum.Parse with ignoreCase true accepts any casing of a member name; null throws
                // ArgumentNullException and an unknown name throws ArgumentException, leaving the
                // old value in place.
                this._timeoutBehavaior = (TimeoutBehavaior)Enum.Parse(typeof(TimeoutBehavaior), value, true);
            }
        }

        public string GetDisplayTextForAction(InvokeMethodAction action)
        {
            return "";
        }

        public Type GetResultType(InvokeMethodAction action)
        {
            return null;
        }

        string _invoiceTypeDocument;
        [Category("Приходные накладные")]
        [DisplayName("Тип документа")]
        [Description("Тип создаваемого документа Mobile SMARTS")]
        public string InvoiceTypeDocument
        {
            get
            {
                // The getter fills the default as well as the setter, because the field is null
                // until a value is assigned.
                if (string.IsNullOrEmpty(_invoiceTypeDocument))
                {
                    _invoiceTypeDocument = "Поступление";
                }
                return _invoiceTypeDocument;
            }
            set
            {
                // Null or "" is stored as the default, so setting "" then reading gives
                // "Поступление"; a whitespace-only string is not empty and is kept as given.
                _invoiceTypeDocument = string.IsNullOrEmpty(value) ? "Поступление" : value;
            }
        }

        [Category("Настройки обмена")]
        [DisplayName("Каталог обмена")]
        [Description("Полный путь к каталогу выгрузки/загрузки файлов")]
        [Editor(typeof(FolderNameEditor), typeof(System.Drawing.Design.UITypeEditor))]

        public string ExchangeDirPath { get; set; }

        [Category("Настройки обмена")]
        [DisplayName("Наименование входящего файла")]
        [Description("Наименование файла входящего файла (импорт) из супермаг на тсд")]
        public string ExchangeFileIn { get; set; }

        [Category("Настройки обмена")]
        [DisplayName("Наименование исходящего файла")]
        [Description("Наименование файла исходящего (экспорт) из тсд в супермаг")]
        public string ExchangeFileOut { get; set; }

        string _storeId;
        [DisplayName("Код склада")]
        [Description("Используется для документов")]
        public string StoreId
        {
            get
            {
                // Same lazy default as the other string settings: an unset store code reads as
                // "1".
                if (string.IsNullOrEmpty(_storeId))
                {
                    _storeId = "1";
                }
                return _storeId;
            }
            set
            {
                _storeId = string.IsNullOrEmpty(value) ? "1" : value;
            }
        }

        string _userId;
        [DisplayName("Код пользователя/группы")]
        [Description("Код пользователя или имя группы, которым данный документ назначается (назначался) на исполнение")]
        public string UserId
        {
            get
            {
                if (string.IsNullOrEmpty(_userId))
                {
                    _userId = "оператор";
                }
                return _userId;
            }
            set
            {
                // As with the other string settings, an empty value never reaches the field, so
                // the getter's fallback only covers the unset case.
                _userId = string.IsNullOrEmpty(value) ? "оператор" : value;

            }
        }

        string _measureName;
        [DisplayName("Единица измерения для упаковок")]
        [Description("Единица измерения по умолчанию для упаковок (используется для добавления номенклатуры)")]
        public string MeasureName
        {
            get
            {
                if (string.IsNullOrEmpty(_measureName))
                {
                    _measureName = "шт";
                }
                return _measureName;
            }
            set
            {
                _measureName = string.IsNullOrEmpty(value) ? "шт" : value;
            }
        }

        int _timeoutExport;
        [Category("Настройки обмена")]
        [DisplayName("Таймаут выгрузки документов в СМ")]
        [Description("Интервал времени в секундах")]
        public int TimeoutExport
        {
            get
            {
                // Zero stands for unset here, so an unassigned field reads as 30 seconds.
                if (_timeoutExport == 0)
                {
                    _timeoutExport = 30;
                }
                return _timeoutExport;
            }
            set
            {
                // Only 0 is replaced: setting 0 reads back 30, while setting -5 is stored and read
                // as -5.
                _timeoutExport = value == 0 ? 30 : value;
            }
        }

        [DisplayName("Версия")]
        [Description("Версия библиотеки")]
        public string Version
        {
            get
            {
                Version version = typeof(SMConnector).Assembly.GetName().Version;
                return $"{version.Major}.{version.Minor}.{version.Build}";
            }
        }

        [Category("Инвентаризация")]
        [DisplayName("Тип документа")]
        [Description("Тип создаваемого документа Mobile SMARTS")]
        [DefaultValue("Инвентаризация")]
        public string InventoryTypeDocument { get; set; } = "Инвентаризация";

        [Category("Контроль цен")]
        [DisplayName("Тип документа")]
        [Description("Тип создаваемого документа Mobile SMARTS")]
        [DefaultValue("Переоценка")]
        public string PriceChekTypeDocument { get; set; } = "Переоценка";

        [DisplayName("Регистрировать события обмена")]
        [Description("Флаг регистрации событий обмена")]
        public bool isLogging { get; set; } = true;
        #endregion
    }
}
