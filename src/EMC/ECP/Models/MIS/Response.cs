using UMKBCoreAPI.Models.Api.Responses;
using ValteVik.EMC.ECP.Controls;
using System.Collections.Generic;
using ECPLib.Common.Patient.Models;

namespace ValteVik.EMC.ECP.Models.MIS
{
    /// <summary>
    /// Результат проверки
    /// </summary>
    public class MisCheckResult
    {
        /// <summary>
        /// Переданная строка перенаправления для возврата в МИС
        /// </summary>
        public string url { get; set; }
        /// <summary>
        /// Данные от пациента из запроса
        /// </summary>
        public MisPatient patient { get; set; }
        /// <summary>
        /// Препараты пациента из запроса
        /// </summary>
        public List<MisDrug> drugs { get; set; }
        /// <summary>
        /// Выявленные за пределами протокола конкретного заболевпния опасные препараты
        /// </summary>
        public List<MisInfo> danger { get; set; }
        /// <summary>
        /// Выявленные за пределами протокола конкретного заболевпния доверительные препараты
        /// </summary>
        public List<MisInfo> trust { get; set; }
        /// <summary>
        /// Ответ о состоянии проверки
        /// </summary>
        public Alert alert { get; set; } = new Alert() { Code = "200", Level = "success" };
        /// <summary>
        /// Предупреждения - для каждого препарата
        /// </summary>
        public Dictionary<string, List<MisWarning>> warnings { get; set; } = new Dictionary<string, List<MisWarning>>();
        /// <summary>
        /// Список литературы
        /// </summary>
        public Dictionary<string, Mislink> literature = new Dictionary<string, Mislink>();
    }

    //{"key":"key","authkey":"authkey","clinic":"0","clinic_name":"0","department":"0","department_name":"0","doctor":"0","doctor_name":"0","patient":{"code":"0123456789","birthdate":111111111,"sex":"м","growth":1.0,"weight":10.1,"disease":["468","Камни тела желчного пузыря"],"co_disease":["57","Цирроз печени неуточненный"],"allergy":["6","Астма"],"pregnancy":false,"lactation":false,"alcohol":false,"driving":false},"drugs":[{"name":"340","type":"mnn","text":"5 мг.","pharmaco":false,"form":"Таблетки","method":"Пероральный","schedule":{"dateStart":0,"dateFinish":0,"duration":"5|7|3","sequence":1.3},"doctor_code":"0123456789","clinic_code":"987654321","date":111111111,"dose":{"form_name":"Таблетки","method_name":"Пероральный","mnn":[{"value_1":5.0,"unit":"мг.","type":"value"}],"lech":null,"pack":null}}],"url":"","danger":null,"alert":{"code":"200","level":"success","sticky":false}}


    public class MisWarning
    {
        /// <summary>
        /// double
        /// </summary>
        public double danger { get; set; }
        /// <summary>
        /// double
        /// </summary>
        public double trust { get; set; }
        /// <summary>
        /// Список объектов для окраски текста
        /// </summary>
        public List<MisWarningObject> objects = new List<MisWarningObject>();
        /// <summary>
        /// Список последствий
        /// </summary>
        public List<string> effects = new List<string>();
        /// <summary>
        /// Список описаний
        /// </summary>
        public List<string> descriptions { get; set; } = new List<string>();
        /// <summary>
        /// Список ключей для отображения литературы
        /// </summary>
        public List<string> links { get; set; } = new List<string>();
    }

    /// <summary>
    /// One coloured fragment of a warning text, held in MisWarning.objects. name and level start as
    /// empty strings and arrow as false, so an object that was never filled in still has no null
    /// members.
    /// </summary>
    public class MisWarningObject
    {
        /// <summary>
        /// Флаг окраски-стрелки
        /// </summary>
        public bool arrow { get; set; } = false;
        /// <summary>
        /// Текст объекта
        /// </summary>
        public string name { get; set; } = string.Empty;
        /// <summary>
        /// критичность
        /// </summary>
        public string level { get; set; } = string.Empty;
    }

    /// <summary>
    /// Препараты за препелами текущей нозологии
    /// </summary>
    public class MisInfo
    {
        /// <summary>
        /// Идентификатор УВ
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// мин значение
        /// </summary>
        public double? min { get; set; }
        /// <summary>
        /// макс значение
        /// </summary>
        public double? max { get; set; }
    }


    /// <summary>
    /// Value type of MisCheckResult.literature, keyed by string; MisWarning.links lists keys for
    /// showing literature. name is the title to show and url the address, and both are null until
    /// assigned.
    /// </summary>
    public class Mislink
    {
        /// <summary>
        /// Название
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// ссылка
        /// </summary>
        public string url { get; set; }
    }
}
