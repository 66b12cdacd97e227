/*
 * Declares an empty public class with no fields or methods.
 */
namespace ValteVik.EMC.ClassLib.BillingMethods
{
    public class CreateUserByUser{
    }
}
