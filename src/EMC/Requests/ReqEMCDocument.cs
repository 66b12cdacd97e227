using MongoDB.Bson.Serialization.Attributes;
using System.Collections.Generic;

namespace ValteVik.EMC.Requests
{
    /// <summary>
    /// Основной документ, который будет передаваться в метод addProtoReq
    /// </summary>
    public class ReqEMCDocument
    {
        /// <summary>
        /// ID пациента
        /// </summary>
        [BsonElement]
        public ulong patient { get; set; }

        /// <summary>
        /// массив для хранения протоколов
        /// </summary>
        [BsonElement]
        public List<EMCProtocol> protocols { get; set; }
    }

    /// <summary>
    /// По факту, основной класс для описания сущностей 
    /// </summary>
    public class EMCProtocol
    {
        /// <summary>
        /// id протокола из библиотеки
        /// </summary>
        [BsonElement]
        public ulong id { get; set; }

        /// <summary>
        /// Хранение введённых значений для разных полей
        /// Класс для сопоставления наименования значения (напр. идентификатор допполя) и массива заполненных значений
        /// </summary>
        [BsonElement]
        public Dictionary<string, List<string>> values { get; set; }

        /// <summary>
        /// Время обработки документа
        /// </summary>
        [BsonElement]
        public System.DateTime time { get; set; }

        /// <summary>
        /// Автор протокола
        /// </summary>
        [BsonElement]
        public ulong author { get; set; }

        /// <summary>
        /// Код подразделения (ОКПО МО формирующей документ)
        /// </summary>
        [BsonElement]
        public ulong? lpu { get; set; }

        /// <summary>
        /// двоичные флаги статуса
        /// </summary>
        [BsonElement]
        public double? status { get; set; }

        /// <summary>
        /// разделы протокола
        /// </summary>
        [BsonElement]
        public List<EMCSubject> subjects { get; set; } = new();
    }

    /// <summary>
    /// подпротокол - по факту \ каждого протокола можно лепить кучу подпротоколов
    /// Основной класс для описания сущностей 
    /// </summary>
    public class EMCSubject
    {
        /// <summary>
        /// id раздела из бибилиотеки (уд)
        /// </summary>
        [BsonElement]
        public ulong id { get; set; }

        /// <summary>
        /// Хранение введённых значений для разных полей
        /// Класс для сопоставления наименования значения (напр. идентификатор допполя) и массива заполненных значений
        /// </summary>
        [BsonElement, BsonIgnoreIfNull]
        public Dictionary<string, List<string>> values { get; set; }

        /// <summary>
        /// Уровень подпротокола
        /// </summary>
        [BsonElement, BsonIgnoreIfNull]
        public uint level { get; set; }
        /// <summary>
        /// Уровень ветвления
        /// </summary>
        [BsonIgnoreIfNull, BsonElement]
        public uint levelb { get; set; }

        /// <summary>
        /// двоичные флаги статуса
        /// </summary>
        [BsonElement, BsonIgnoreIfNull]
        public double? status { get; set; }

        /// <summary>
        /// Родитель, если есть
        /// </summary>
        [BsonElement, BsonIgnoreIfNull]
        public uint? parent { get; set; }

        /// <summary>
        /// массив для хранения нескольких прогоретов 
        /// </summary>
        [BsonElement, BsonIgnoreIfNull]
        public List<EMCValTab> valueTable { get; set; }

        /// <summary>
        /// Добавление значения в перечень value
        /// </summary>
        /// <param name="valname"></param>
        /// <param name="value"></param>
        public void AddValue(string valname, string value)
        {
            // values starts null and is created on the first add. Values repeated under one name
            // are appended, never merged.
            if (values == null)
            {
                values = new Dictionary<string, List<string>>();
                values.Add(valname, new List<string> { value });
            }
            else
            {
                if (values.TryGetValue(valname, out var valueList))
                {
                    valueList.Add(value);
                }
                else
                {
                    values.Add(valname, new List<string> { value });
                }
            }
        }

        /// <summary>
        /// Добавление списка значений в перечень value
        /// </summary>
        /// <param name="valname"></param>
        /// <param name="value"></param>
        public void AddValue(string valname, List<string> value)
        {
            // For a new name the passed list is stored as is and stays shared with the caller. For
            // a known name its items are copied in. A null list is stored as a null entry in the
            // first case, but AddRange throws in the second.
            if (values == null)
            {
                values = new Dictionary<string, List<string>>();
                values.Add(valname, value);
            }
            else
            {
                if (values.TryGetValue(valname, out var valueList))
                {
                    valueList.AddRange(value);
                }
                else
                {
                    values.Add(valname, value);
                }
            }
        }

        /// <summary>
        /// Получение списка значений
        /// </summary>
        /// <param name="valname"></param>
        /// <returns></returns>
        public List<string> GetValues(string valname)
        {
            // Hands back the stored list, so editing it changes this subject. Returns null if
            // values is unset or the name is missing.
            if (values == null)
                return null;
            values.TryGetValue(valname, out var valueList);

            return valueList;
        }

        /// <summary>
        /// Получение значения
        /// </summary>
        /// <param name="valname"></param>
        /// <returns></returns>
        public string? GetValue(string valname)
        {
            // Only the first value is returned, and an empty list counts as missing.
            if (values == null)
                return null;
            values.TryGetValue(valname, out var valueList);
            if (valueList != null && valueList.Count > 0)
                return valueList[0];
            else
                return null;
        }
        /// <summary>
        /// Для модификаторов. Свойство содержащее факты, отразившие определенную работу с разделом протокола,
        /// хранимым данным экземпляром класса
        /// </summary>
        [BsonElement, BsonIgnoreIfNull]
        public List<EMCFact> facts { get; set; } = new();

		/// <summary>
		/// Adds this subject's library id first. Then each valueTable entry and each fact adds to
		/// the same set.
		/// </summary>
		public void GetIds(HashSet<ulong> Ids){
			Ids.Add(id);
			if(valueTable != null){
				foreach(var s in valueTable){
					s.GetIds(Ids);
				}
			}
			// facts starts as an empty list, so this check only matters after facts has been
			// assigned null.
			if(facts != null){
				foreach(var s in facts){
					s.GetIds(Ids);
				}
			}
		}
    }
}
