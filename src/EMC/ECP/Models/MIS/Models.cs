using System.Collections.Generic;
using UMKBCoreAPI.Models.Api.Responses;

namespace ValteVik.EMC.ECP.Models.MIS
{
    /// <summary>
    /// Id Code Name
    /// </summary>
    public class IdCodeName
    {
        /// <summary>
        /// Id
        /// </summary>
        public string id { get; set; }
        /// <summary>
        /// Code
        /// </summary>
        public string code { get; set; }
        /// <summary>
        /// Name
        /// </summary>
        public string name { get; set; }
    }
    /// <summary>
    /// Пациент
    /// </summary>
    public class MisPatient
    {
        /// <summary>
        /// Имя
        /// </summary>
        public string? name { get; set; }
        /// <summary>
        /// Код пациента
        /// </summary>
        public string code { get; set; }
        /// <summary>
        /// Дата рождения
        /// </summary>
        public long? birthdate { get; set; }
        /// <summary>
        /// Пол пациента
        /// </summary>
        public string? sex { get; set; }
        /// <summary>
        /// Рост
        /// </summary>
        public double? growth { get; set; }
        /// <summary>
        /// Вес
        /// </summary>
        public double? weight { get; set; }
        /// <summary>
        /// Id болезней будут преобразованы в диагнозы
        /// </summary>
        public List<string>? disease { get; set; }
        /// <summary>
        /// Id сопутствующих заболеваний будут преобразованы в диагнозы
        /// </summary>
        public List<string>? co_disease { get; set; }
        /// <summary>
        /// Id аллергий будут преобразованы в диагнозы
        /// </summary>
        public List<string>? allergy { get; set; }
        /// <summary>
        /// Признак наличия беременности
        /// </summary>
        public bool pregnancy { get; set; }
        /// <summary>
        /// Количество триместров
        /// </summary>
        public int? trimester { get; set; }
        /// <summary>
        /// Количество дней протекания беременности
        /// </summary>
        public int? gestation { get; set; }
        /// <summary>
        /// Признак лактации
        /// </summary>
        public bool lactation { get; set; }
        /// <summary>
        /// Признак употребления алкоголя
        /// </summary>
        public bool alcohol { get; set; }
        /// <summary>
        /// Признак выполнения действий потенциально опасных для жизни (например, управление транспортным средством, в частности автомобилем, уходу за животными и растениями – мечение ядовитыми препаратами и т.д.)
        /// </summary>
        public bool driving { get; set; }
        /// <summary>
        /// Lab params
        /// </summary>
        public List<string>? labparams { get; set; }
    }
    /// <summary>
    /// Пациент с диагнозами
    /// </summary>
    public class Patient
    {
        /// <summary>
        /// Код пациента
        /// </summary>
        public string code { get; set; }
        /// <summary>
        /// Дата рождения
        /// </summary>
        public long? birthdate { get; set; }
        /// <summary>
        /// Пол пациента
        /// </summary>
        public string? sex { get; set; }
        /// <summary>
        /// Рост
        /// </summary>
        public double? growth { get; set; }
        /// <summary>
        /// Вес
        /// </summary>
        public double? weight { get; set; }
        /// <summary>
        /// Болезни
        /// </summary>
        public List<IdCodeName>? disease { get; set; }
        /// <summary>
        /// Сопутствующие заболевания
        /// </summary>
        public List<IdCodeName>? co_disease { get; set; }
        /// <summary>
        /// Аллергии
        /// </summary>
        public List<IdCodeName>? allergy { get; set; }
        /// <summary>
        /// Признак наличия беременности
        /// </summary>
        public bool pregnancy { get; set; }
        /// <summary>
        /// Количество триместров
        /// </summary>
        public int? trimester { get; set; }
        /// <summary>
        /// Количество дней протекания беременности
        /// </summary>
        public int? gestation { get; set; }
        /// <summary>
        /// Признак лактации
        /// </summary>
        public bool lactation { get; set; }
        /// <summary>
        /// Признак употребления алкоголя
        /// </summary>
        public bool alcohol { get; set; }
        /// <summary>
        /// Признак выполнения действий потенциально опасных для жизни
        /// </summary>
        public bool driving { get; set; }
    }
    /// <summary>
    /// Request in resolved form: patient carries IdCodeName lists instead of the raw id strings in
    /// MisPatient, and drugs use Drug with Dose and Calc. key, authkey, misid, misurl, protocol and
    /// recipe match fields of SetInfoPreparations. alert starts as success with Sticky false.
    /// </summary>
    public class Request
    {
        public string key { get; set; }
        public string authkey { get; set; }
        public string misid { get; set; }
        public string clinic { get; set; }
        public string clinic_name { get; set; }
        public string department { get; set; }
        public string department_name { get; set; }
        public string doctor { get; set; }
        public string doctor_name { get; set; }
        public Patient patient { get; set; }
        public List<Drug> drugs { get; set; }
        public string misurl { get; set; }
        /// <summary>
        /// An omitted lang keeps "ru"; an explicit null in the payload replaces it with null.
        /// </summary>
        public string lang { get; set; } = "ru";
        public string? protocol { get; set; }
        public string? recipe { get; set; }
        /// <summary>
        /// Alert
        /// </summary>
        public Alert alert { get; set; } = new Alert() { Code = "200", Level = "success", Sticky = false };
    }
    /// <summary>
    /// Start and finish are nullable longs, so a missing one is null rather than 0. duration,
    /// finishAlternate and sequence are kept as strings and are not parsed here.
    /// </summary>
    public class Schedule
    {
        public long? dateStart { get; set; }
        public long? dateFinish { get; set; }
        public string duration { get; set; }
        /// <summary>
        /// Альтернативное окончание приема
        /// </summary>
        public string finishAlternate { get; set; }
        public string sequence { get; set; }
    }
    /// <summary>
    /// value_1 goes with unit_1 and value_2 with unit_2; any of them may be absent.
    /// </summary>
    public class ScheduleItem
    {
        public string type { get; set; }
        public double? value_1 { get; set; }
        public double? value_2 { get; set; }
        public string unit_1 { get; set; }
        public string unit_2 { get; set; }
        /// <summary>
        /// Id
        /// </summary>
        public string id { get; set; }
    }
    /// <summary>
    /// group defaults to 0, meaning an ungrouped drug, and groups are numbered from 1. Because the
    /// type is nullable, a payload that sends null clears the default, so readers cannot assume 0.
    /// </summary>
    public class Drug
    {
        public string name { get; set; }
        public string type { get; set; }
        public string text { get; set; }
        public string form { get; set; }
        public string method { get; set; }
        public Schedule schedule { get; set; }
        public string doctor_code { get; set; }
        public long date { get; set; }
        public Dose dose { get; set; }
        /// <summary>
        /// Optional; null when no calculated dose was supplied.
        /// </summary>
        public Calc? calc { get; set; }
        /// <summary>
        /// Flag liquid
        /// </summary>
        public bool? liquid { get; set; }
        /// <summary>
        /// Группа = 0  - по умолчанию - отдельный препарат или не сгруппированный. Если нужно указать группу - указывать целые числа от 1 и далее. Группы используются для сгруппированной терапии - в каждой группе должен быть указан срок приёма, причём порядок препаратов в группах не важен. Т.е. если в процедуры попадают только препараты с группами с 1 и далее - то считается, что эти препараты приниатются в нерегламентированном порядке. Если в процедуру входят как несгруппированные препараты так и препараты с группами - система отвечает - нарушение согласований процедур лечения. 
        /// </summary>
        public int? group { get; set; } = 0;
    }
    /// <summary>
    /// Параметры назначения препарата
    /// </summary>
    public class Dose
    {
        public string form_name { get; set; }
        public string method_name { get; set; }
        public List<Mnn> mnn { get; set; }
        /// <summary>
        /// Optional; null when no pack was supplied.
        /// </summary>
        public Pack? pack { get; set; }
    }
    /// <summary>
    /// unit and type default to "мг." and "value" when the payload omits them. Both values are
    /// nullable, so a single value can arrive with value_2 null.
    /// </summary>
    public class Mnn
    {
        public double? value_1 { get; set; }
        public double? value_2 { get; set; }
        public string unit { get; set; } = "мг.";
        public string type { get; set; } = "value";
    }
    /// <summary>
    /// unit defaults to "шт." when omitted, and value may be null.
    /// </summary>
    public class Pack
    {
        public double? value { get; set; }
        public string unit { get; set; } = "шт.";
        public string pack_name { get; set; }
    }
    /// <summary>
    /// count starts at 0 but is nullable, so null and 0 are distinct states. dosage starts null,
    /// and unit defaults to "мг.".
    /// </summary>
    public class Calc
    {
        public List<double> dosage { get; set; }
        public double? count { get; set; } = 0;
        public string unit { get; set; } = "мг.";
    }
}
