/*
 * The endpoint a payment gateway posts its signed notice to (no sign-in; the HMAC sign is the
 * proof): hands it to PaymentCallbackAppService, which is not exposed as an auto API.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenraTia.Platform.Saas;

namespace RenraTia.Controllers;

[Route("api/saas/payment")]
public class PaymentCallbackController : ControllerBase
{
    private readonly IPaymentCallbackAppService _callbackAppService;

    public PaymentCallbackController(IPaymentCallbackAppService callbackAppService)
    {
        _callbackAppService = callbackAppService;
    }

    [HttpPost("callback")]
    [AllowAnonymous]
    public Task<PaymentCallbackResultDto> CallbackAsync([FromBody] PaymentCallbackInput input) => _callbackAppService.HandleAsync(input);
}
