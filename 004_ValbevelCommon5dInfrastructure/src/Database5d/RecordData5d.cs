using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Valbevel.Common5d.Infrastructure.Database5d
{
    /// <summary>
    /// Stored by name in the type column of length 10, so renaming a member breaks parsing of
    /// existing rows; every current name fits that length.
    /// </summary>
    public enum RecordData5dType
    {
        /// <summary>
        /// Все
        /// </summary>
        [Description("все")]
        Invalid = 0,
        /// <summary>
        /// Из проекта
        /// </summary>
        [Description("из проекта")]
        IN = 1,
        /// <summary>
        /// От сметчика
        /// </summary>
        [Description("от сметчика")]
        OUT = 2,
        /// <summary>
        /// Загружено
        /// </summary>
        [Description("загружено в проект")]
        OK = 3,
        /// <summary>
        /// входящий zip
        /// </summary>
        [Description("входящий ZIP")]
        InZip = 4,
        /// <summary>
        /// Исходящий zip
        /// </summary>
        [Description("исходящий ZIP")]
        OutZip = 5,
        /// <summary>
        /// обработанный zip
        /// </summary>
        [Description("обработанный ZIP")]
        OkZip = 6
    }

    /// <summary>
    /// Must match Database5dConstants.Database5dTableName.
    /// </summary>
    [Table("smeta5dtable")]
    public class RecordData5d
    {
        public int id { get; set; }
        /// <summary>
        /// Дата полученных данных или отправки
        /// </summary>
        [Column("datetime")]
        public DateTime DateTime { get; set; }
        /// <summary>
        /// Имя пользователя, которое отправило данные.
        /// Если заполнено как "-VALBEVEL-", значит данные получили из Комплекса и отправили сметчику.
        /// Если заполнено как "-OTHER-", значит данные получили не из Комплекса и оправили сметчику.
        /// В противном случае смету отправил с именем пользователя из Комплекса.
        /// </summary>
        [Column("username", TypeName = "varchar")]
        [StringLength(30)]
        public string UserName { get; set; }
        /// <summary>
        /// Имя проекта из Комплекса
        /// </summary>
        [Column("projectname", TypeName = "varchar")]
        public string ProjectName { get; set; }
        /// <summary>
        /// Id проекта из Комплекса
        /// </summary>
        [Column("projectid", TypeName = "varchar")]
        [StringLength(50)]
        public string ProjectId { get; set; }
        /// <summary>
        /// Тип записи. Для лучшего отображения может обновляться.
        /// </summary>
        [Column("type", TypeName = "varchar")]
        [StringLength(10)]
        public string TypeString
        {
            // Only this string is mapped; Type itself is not stored.
            get { return Type.ToString(); }
            // Parsing ignores case, and an unknown or null value throws while the row is loaded.
            private set { Type = (RecordData5dType) Enum.Parse(typeof(RecordData5dType), value, true); }
        }
        /// <summary>
        /// Содержит все актуальные значения
        /// </summary>
        [NotMapped]
        public RecordData5dType Type { get; set; }
        /// <summary>
        /// Содержит данные для самой записи
        /// </summary>
        [Column("dataxml", TypeName = "text")]
        public string DataXml { get; set; }
        /// <summary>
        /// Доп. информация
        /// </summary>
        [Column("description", TypeName = "varchar")]
        public string Description { get; set; }
    }
}
