/*
 * Members are numbered 0 to 3 in declared order, so an unset ApiResult defaults to Ok.
 */
namespace JalnoZo
{
    enum ApiResult
    {
        Ok,
        Refused,
        NotSent,
        Unclear
    }
}
