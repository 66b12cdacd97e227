using ECPLib.Common.Drugs.Models;
using ECPLib.Common.Patient.Models;
using UMKBCoreAPI.Models.Api.Responses;

using System.Collections.Generic;

namespace ValteVik.EMC.ECP.Models.MIS
{
    /// <summary>
    /// Детали запроса к ЭКП
    /// </summary>
    public class MisRequest
    {
        /// <summary>
        /// Ключ МИС
        /// </summary>
        public string key { get; set; }
        /// <summary>
        /// Авторизационный ключ МИС - для текущего аккаунта - отправлять в кабинет пользователя ЭКП
        /// </summary>
        public string authkey { get; set; }
        /// <summary>
        /// Код клиники (идентификатор клиники в МИС)
        /// </summary>
        public string clinic { get; set; }
        /// <summary>
        /// Название клиники
        /// </summary>
        public string clinic_name { get; set; }
        /// <summary>
        /// Код отделения (идентификатор отделения в МИС)
        /// </summary>
        public string department { get; set; }
        /// <summary>
        /// Название отделения
        /// </summary>
        public string department_name { get; set; }
        /// <summary>
        /// Код врача для определения протокола в составе клиника->отделение->врач, протоколы выше врача будут участовать в проверке, протоколы ниже не учитываются
        /// </summary>
        public string doctor { get; set; }
        /// <summary>
        /// Имя врача
        /// </summary>
        public string doctor_name { get; set; }
        /// <summary>
        /// Информация о пациенте
        /// </summary>
        public MisPatient patient { get; set; }
        /// <summary>
        /// Выявленные ЛС из клинического протокола в формате НОЗОЛОГИЯ#ШИФР//ПРЕПАРАТ_1#шифр//ПРЕПАРАТ_2#шифр//ПРЕПАРАТ_3#шифр
        /// </summary>
        public List<string>? parsedrugs { get; set; }
        /// <summary>
        /// Препараты пациента
        /// </summary>
        public List<MisDrug> drugs { get; set; }
        /// <summary>
        /// Строка перенаправления для возврата в МИС (вернется в запросе проверки)
        /// </summary>
        public string url { get; set; }

        /// <summary>
        /// true - для возврата в ответе на проверку протокола откликов пользователей (subjects) на препараты. По умолчанию false и subjects не возвращается
        /// </summary>
        public bool return_subjects { get; set; }
        /// <summary>
        /// true - возвращать сводный ответ ассоциативного считывания
        /// </summary>
        public bool shortecp { get; set; } = false;
        /// <summary>
        /// Параметр для передачи исключительно в метод acrualTherapy, в случаях, когда у пациента на данный момент нет никаких препаратов. В случаях, когда у пациента уже есть препараты - значения параметра передавать не нужно - в этом случае препараты передаются через параметр drugs.
        /// </summary>
        public double? danger { get; set; }
        /// <summary>
        /// Язык - "ru"/"kk" и т.д. По умолчанию - "ru"
        /// </summary>
        public string lang { get; set; } = "ru";
        /// <summary>
        /// Расчёт актуальной терапии
        /// При включении данной функции - необходимо обязательно передавать данные пациента в параметре patient И приём препаратов пациента - в параметре drugs.
        /// </summary>
        public bool EnableActualTherapy { get; set; } = false;
        /// <summary>
        /// Alert
        /// </summary>
        public Alert alert { get; set; } = new Alert() { Code = "200", Level = "success" };
    }
    /// <summary>
    /// Препарат
    /// </summary>
    public class MisDrug
    {
        /// <summary>
        /// Идентификатор ЕПВ
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// Тип препарата
        /// </summary>
        public string type { get; set; }
        /// <summary>
        /// Форма выпуска и способ введения (form - ссылка на справочник форм выпуска, method - ссылка на справочник способов введения)
        /// </summary>
        public string form { get; set; }
        /// <summary>
        /// Способ введения
        /// </summary>
        public string method { get; set; }
        /// <summary>
        /// Расписание приема препарата
        /// </summary>
        public Schedule schedule { get; set; }
        /// <summary>
        /// Код врача, назначившего препарат
        /// </summary>
        public string doctor_code { get; set; }
        /// <summary>
        /// Код отделения, в котором назначен препарат
        /// </summary>
        public string dep_code { get; set; }
        /// <summary>
        /// Код клиники, в которой назначен препарат
        /// </summary>
        public string clinic_code { get; set; }
        /// <summary>
        /// Дата назначения препарата в формате UnixTime
        /// </summary>
        public long date { get; set; }
        /// <summary>
        /// Дозировка
        /// </summary>
        public List<double>? dosage { get; set; }
        /// <summary>
        /// Единица измерения дозировки - ссылка на объект
        /// </summary>
        public string? dosage_unit { get; set; }
        /// <summary>
        /// Дозировка приёма
        /// </summary>
        public List<double> use_dosage { get; set; }
        /// <summary>
        /// Единица измерения дозировки приёма - ссылка на объект
        /// </summary>
        public string use_dosage_unit { get; set; }
        /// <summary>
        /// Кол-во единиц (таблеток, ампул, доз. флаконов, пакетов и т.д.) для разового приёма
        /// </summary>
        public double? use_calc { get; set; }
        /// <summary>
        /// Единица измерения для use_calc - ссылка на объект
        /// </summary>
        public string? use_calc_unit { get; set; }
        /// <summary>
        /// Длительность приёма, если это поле не нулл или равно 0 - то у препарата - есть длительность приёма
        /// </summary>
        public double? use_duration { get; set; }
        /// <summary>
        /// Единица измерения для длительности приёма - ссылка на объект
        /// </summary>
        public string? use_duration_unit { get; set; }
        /// <summary>
        /// Поле для указания групп - значение 0 - когда несколько препаратов назначается пациенту (не путать с взаимодействиями между препаратами - без групп - препараты выполняют только одну цель для лечения) - препараты принимаются - либо одновременно, либо по расписанию - в любом случае - каждый препарат выползняет одну задачу
        /// Также поле может принимать значения от 1 до n для группировки наборов препаратов - система будет анализировать препараты без групп - так должны приниматься препараты (при ответе в компонентах - необходимо будет это указать и выделить), а также будет анализировать каждую группу - если что то не согласуется с процедурами лечения - в компонентах будет отвечено - нарушено согласованность процедур, если считать длительности приёма в процедуре - они нарушаются - тоже указывается, для каждого препарата в группе можно указать (и это указывается обязательно при наличии таковых групп у препарата) длительность приёма (включая дату с для получившейся группы) - при этом порядок назначения препаратов в группе не важен, для каждой группы обязательно должна быть указана длительная, ибо будут проверяться нарушения сочетанных применений препаратов группы и если что превысит 2 нозологии - может внезапно выдать ошибку на сочетанное примение 3-х и более нозологий. ЕСЛИ ГРУППЫ НЕ УКАЗЫВАЮТСЯ - ТО ИМ ДОЛЖНО БЫТЬ НУЛЕВОЕ ЗНАЧЕНИЕ И НИЗЯ ЗАТУПИТЬ - А то получится полный коллапс расчётов.
        /// </summary>
        public int? group { get; set; } = 0;
        /// <summary>
        /// Особые указания
        /// </summary>
        public string? specials { get; set; }
    }
}
