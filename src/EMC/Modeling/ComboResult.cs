/*
 * FavouritesResult pairs a result object with an Alert that starts as a fresh instance, so callers
 * can set alert data without a null check. ComboMis builds a new CrObj-derived object by copying
 * all 20 CrObj properties from an existing one.
 */
using ValteVik.EMC.Requests;
using System;
using UMKBCoreAPI.Models.Api.Responses;

namespace ValteVik.EMC.Modeling
{
    public class FavouritesResult<TResult> : IResult<TResult> where TResult : class
    {
        public TResult Result { get; set; }
        public Alert Alert { get; set; } = new Alert();
    }

    public class ComboMis : CrObj
    {
        public ComboMis(CrObj crObj)
        {
            bdate = crObj.bdate;
            clinic = crObj.clinic;
            clinicsCode = crObj.clinicsCode;
            clinicsName = crObj.clinicsName;
            code = crObj.code;
            creator = crObj.creator;
            creatorsName = crObj.creatorsName;
            creatorsCode = crObj.creatorsCode;
            email = crObj.email;
            fio = crObj.fio;
            id = crObj.id;
            username = crObj.username;
            userid = crObj.userid;
            Type = crObj.Type;
            snils = crObj.snils;
            phone = crObj.phone;
            passport = crObj.passport;
            name = crObj.name;
            misid = crObj.misid;
            // links is copied by reference, so both objects share the same list.
            links = crObj.links;
        }

    }
}
