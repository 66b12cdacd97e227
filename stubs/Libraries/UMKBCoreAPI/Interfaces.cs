// Stand-in for the maker's UMKBCoreAPI client interface: the parts and methods ValteVik calls.
using System.Threading.Tasks;
using UMKBCoreAPI.Models.Api.Requests;
using UMKBCoreAPI.Models.Api.Requests.Anj;
using UMKBCoreAPI.Models.Api.Requests.Pars;
using UMKBCoreAPI.Models.Api.Requests.Umkb;
using UMKBCoreAPI.Models.Api.Responses;
using UMKBCoreAPI.Models.Api.Responses.Anj;
using UMKBCoreAPI.Models.Api.Responses.Pars;
using UMKBCoreAPI.Models.Api.Responses.Umkb;

namespace UMKBCoreAPI.Interfaces
{
    public interface IUmkbApiInterface
    {
        IUmkb Umkb { get; }
        IUmkbAsync UmkbAsync { get; }
        IAnj Anj { get; }
        IPars Pars { get; }
        IBilling Billing { get; }
    }

    public interface IUmkb
    {
        ResponseModeling Modeling(RequestModeling request);
        ResponseGetIdByCode GetIdByCode(RequestGetIdByCode request);
        ResponseGetSemantic GetSemantic(RequestGetSemantic request);
        ResponseGetSemanticBigId GetSemanticBigId(RequestGetSemanticBigId request);
        ResponseGetName GetName(RequestKeyLibIds request);
        ResponseGetNameDB GetNameDB(RequestKeyLibIds request);
        ResponseGetValue GetValue(RequestKeyLibIds request);
    }

    public interface IUmkbAsync
    {
        Task<ResponseModeling> Modeling(RequestModeling request);
        Task<ResponseGetSemanticBigId> GetSemanticBigId(RequestGetSemanticBigId request);
    }

    public interface IAnj
    {
        ResponseSearchConceptList SearchConceptList(RequestSearchConceptList request);
    }

    public interface IPars
    {
        ResponseMeaningObjects MeaningObjects(RequestMeaningObjects request);
    }

    public interface IBilling
    {
        ResponseCheckRights CheckRightsUserId(RequestCheckRights request);
    }
}
