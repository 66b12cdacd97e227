using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Collections.Generic;

namespace ValteVik.EMC.Requests
{
    /// <summary>
    /// Класс, представляющий общий протокол
    /// </summary>
    public class EMCProtoM
    {
        /// <summary>
        /// id документа 
        /// Обязательный параметр
        /// </summary>
        [BsonId]
        public string _id { get; set; }

        /// <summary>
        /// ID пациента
        /// </summary>
        [BsonElement]
        public ulong patient { get; set; }

        /// <summary>
        /// название
        /// </summary>
        [BsonElement, BsonIgnoreIfNull]
        public string? header { get; set; }

        /// <summary>
        /// id родительского документа
        /// необязательный
        /// </summary>
        [BsonElement, BsonIgnoreIfNull]
        public string? parent { get; set; }

        /// <summary>
        /// массив id документов, у которых этот документ родительский
        /// необязательный при запросе документа
        /// </summary>
        [BsonElement, BsonIgnoreIfNull]
        public List<string>? subproto { get; set; } = new List<string>();

        /// <summary>
        /// id протокола из библиотеки
        /// из регистра ЕМКЛДПРТ код 1181
        /// 
        /// Обязательный параметр
        /// </summary>
        [BsonElement]
        public ulong id { get; set; }

        /// <summary>
        /// Хранение введённых значений для разных полей
        /// Класс для сопоставления наименования значения (напр. идентификатор допполя) и массива заполненных значений
        /// </summary>
        [BsonElement, BsonIgnoreIfNull]
        public Dictionary<string, List<string>>? values { get; set; }

        /// <summary>
        /// Время обработки документа
        /// </summary>
        [BsonElement, BsonIgnoreIfNull]
        public DateTime time { get; set; }

        /// <summary>
        /// Автор протокола 
        /// из регистра ЕМКЛДСТД код 135
        /// Обязательный параметр
        /// </summary>
        [BsonElement]
        public ulong author { get; set; }

        /// <summary>
        /// время создания в МО
        /// </summary>
        [BsonElement, BsonIgnoreIfNull]
        public DateTime timeauthor { get; set; }

        /// <summary>
        /// Код подразделения (ЕМКЛИМО)
        /// ОКПО МО формирующей документ
        /// </summary>
        [BsonElement]
        public ulong? lpu { get; set; }

        /// <summary>
        /// время первого попадания в УМКБ
        /// </summary>
        [BsonElement, BsonIgnoreIfNull]
        public DateTime timelpu { get; set; }

        /// <summary>
        /// двоичные флаги статуса (ЕМКЛДСТС)
        /// </summary>
        [BsonElement, BsonIgnoreIfNull]
        public double? status { get; set; }

        /// <summary>
        /// разделы протокола
        /// </summary>
        [BsonElement, BsonIgnoreIfNull]
        public List<EMCSubject> subjects { get; set; } = new List<EMCSubject>();

        /// <summary>
        /// The hash depends only on _id. _id must be set before this protocol goes into a hashed
        /// collection, or GetHashCode throws. Calling GenerateId afterwards changes the hash, and
        /// the entry can then no longer be found.
        /// </summary>
        public override int GetHashCode()
        {
            return _id.GetHashCode();
        }

        /// <summary>
        /// Добавление значения в перечень value
        /// </summary>
        /// <param name="valname"></param>
        /// <param name="value"></param>
        public void AddValue(string valname, string value)
        {
            // values stays null until the first value is added. Repeated values under one name are
            // appended, not deduplicated.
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
            // For a new name the caller's list is stored itself, so later changes to that list
            // show up here. For an existing name the items are copied in with AddRange.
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
            // Returns the stored list itself, not a copy. Returns null when there are no values or
            // the name is absent.
            if (values != null)
            {
                values.TryGetValue(valname, out var valueList);

                return valueList;
            }
            return null;
        }

        /// <summary>
        /// Получение значения
        /// </summary>
        /// <param name="valname"></param>
        /// <returns></returns>
        public string GetValue(string valname)
        {
            // Returns null for a missing name or an empty list; otherwise only the first of
            // several values.
            if (values != null)
            {
                values.TryGetValue(valname, out var valueList);
                if (valueList != null && valueList.Count > 0)
                    return valueList[0];
            }
            return null;
        }

        /// <summary>
        /// Задание текущего родительского id протокола
        /// </summary>
        /// <param name="ParentId"></param>
        public void AddParent(string ParentId)
        {
            parent = ParentId;
        }

        /// <summary>
        /// Задание дочернего(?) id протокола
        /// </summary>
        /// <param name="Id"></param>
        public void AddSub(string Id)
        {
            subproto.Add(Id);
        }

        /// <summary>
        /// Добавить id к родителю(?) если вызывающий протокол имеет id добавить в подпротокол родителя иначе в parent вызывающего
        /// </summary>
        /// <param name="Parent"></param>
        /// <param name="idp"></param>
        /// <param name="ids"></param>
        public void AddSubToParent(EMCProtoM Parent, string idp, string ids)
        {
            // Links both ways: this protocol's id goes into Parent.subproto and Parent's id into
            // parent. An existing _id always wins. ids and idp are used only when the matching _id
            // is null and are not written back to _id.
            if (_id != null)
                Parent.subproto.Add(_id);
            else
                Parent.subproto.Add(ids);

            if (Parent._id != null)
                parent = Parent._id;
            else
                parent = idp;
        }

        /// <summary>
        /// Создание дочерних(?) id для протоколов. Если подпротокол имеет id добавить в список дочерних его id иначе переданный ids
        /// </summary>
        /// <param name="SupProto"></param>
        /// <param name="idp"></param>
        /// <param name="ids"></param>
        public void MakeSubProto(EMCProtoM SupProto, string idp, string ids)
        {
            // The mirror of AddSubToParent, seen from the parent's side.
            if (SupProto._id != null)
                subproto.Add(SupProto._id);
            else
                subproto.Add(ids);

            if (_id != null)
                SupProto.parent = _id;
            else
                SupProto.parent = idp;
        }
        /// <summary>
        /// Функция для генерации новых id для протоколов
        /// </summary>
        /// <returns></returns>
        public string GenerateId()
        {
            // Always replaces any existing _id with a new ObjectId string of 24 hex characters,
            // which also changes GetHashCode.
            return _id = ObjectId.GenerateNewId().ToString();
        }

        /// <summary>
        /// Collects library ids (id, not _id) of this protocol and its subjects. The set drops
        /// repeats, so shared ids are counted once.
        /// </summary>
        public void GetIds(HashSet<ulong> Ids)
        {
            Ids.Add(id);
            if (subjects != null){
                foreach (var s in subjects){
                    s.GetIds(Ids);
                }
            }
        }
    }
}
