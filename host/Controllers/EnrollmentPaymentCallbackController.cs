/*
 * The endpoint the payment gateway posts its signed enrollment-payment notice to (no sign-in; the
 * timestamp and HMAC sign are the proof): hands it to EnrollmentPaymentCallbackAppService, which
 * is not exposed as an auto API and pays the order in its own tenant.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenraTia.Education;

namespace RenraTia.Controllers;

[Route("api/enrollment/payment")]
public class EnrollmentPaymentCallbackController : ControllerBase
{
    private readonly IEnrollmentPaymentCallbackAppService _callbackAppService;

    public EnrollmentPaymentCallbackController(IEnrollmentPaymentCallbackAppService callbackAppService)
    {
        _callbackAppService = callbackAppService;
    }

    [HttpPost("callback")]
    [AllowAnonymous]
    public Task<EnrollmentPaymentCallbackResultDto> CallbackAsync([FromBody] EnrollmentPaymentCallbackInput input)
        => _callbackAppService.HandleAsync(input);
}
