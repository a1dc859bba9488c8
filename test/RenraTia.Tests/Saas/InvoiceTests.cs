/*
 * Invoices over HTTP: a tenant requests an invoice for its paid order with a source file, which
 * opens an "Invoice" review ticket; the platform approves it through the ticket, issues it with
 * an invoice file and the tenant downloads it; a rejection through the ticket frees the order; a
 * tenant's cancellation withdraws the ticket; an order cannot be claimed twice.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using RenraTia.Platform.Saas;
using RenraTia.Reviews;

namespace RenraTia.Saas;

/// <summary>
/// Runs in the shared fixture's collection, so these tests use one server and are not run in
/// parallel with one another. The tenants and editions are fresh in each test.
/// </summary>
[Collection(RenraTiaCollection.Name)]
public class InvoiceTests(RenraTiaTestFixture fixture)
{
    /// <summary>
    /// Every upload is sent as "invoice.pdf" with a PDF content type, whatever the bytes are. The
    /// file-name assertions later rely on this. A failed upload shows up as a missing "id".
    /// </summary>
    private static async Task<Guid> UploadAsync(HttpClient client, byte[] bytes)
    {
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
        var response = await client.PostAsync("/api/app/invoice-file/upload", new MultipartFormDataContent { { file, "file", "invoice.pdf" } });
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetGuid();
    }

    /// <summary>
    /// The status is not checked; comparing the bytes with the original file is the assertion.
    /// </summary>
    private static async Task<byte[]> PostBytesAsync(HttpClient client, string url)
        => await (await client.PostAsync(url, null)).Content.ReadAsByteArrayAsync();

    /// <summary>
    /// Filters Invoice tickets by the request number. Assert.Single requires that the number
    /// matches exactly one ticket.
    /// </summary>
    private static async Task<ReviewTicketStatus> TicketStatusAsync(HttpClient admin, string requestNo)
    {
        var tickets = await admin.GetJsonAsync($"/api/app/review/get-list?bizType=Invoice&filterText={requestNo}");
        return (ReviewTicketStatus)Assert.Single(tickets.GetProperty("items").EnumerateArray()).GetProperty("status").GetInt32();
    }

    [Fact]
    public async Task An_invoice_request_is_approved_through_its_ticket_issued_with_a_file_and_downloaded_by_the_tenant()
    {
        var admin = await fixture.LoginAsync();
        var edition = await SaasTestKit.CreateEditionAsync(admin, "inv" + SaasTestKit.Tag(), 120);
        var tenant = await fixture.CreateTenantAsync("RenraTia.MyInvoices");
        var orders = new List<JsonElement>();
        // Three paid one-month orders at 120 each, so each one can be claimed by a separate
        // request.
        for (var i = 0; i < 3; i++)
        {
            var order = await admin.PostJsonAsync("/api/app/subscription-orders/create", new { tenantId = tenant.Id, editionId = edition, months = 1 });
            orders.Add(await admin.PostJsonAsync($"/api/app/subscription-orders/{order.GetProperty("id").GetGuid()}/confirm-payment", new { }));
        }
        var source = InvoiceFileSamples.Pdf("开票资料");
        var sourceId = await UploadAsync(tenant.Owner, source);

        var invoiceable = await tenant.Owner.GetJsonAsync("/api/app/tenant-invoice/get-invoiceable-orders");
        // 3 orders × 120 × 1 month = 360.
        Assert.Equal(360m, invoiceable.GetProperty("invoiceableAmount").GetDecimal());
        // Submits one order with the shared source file. The expected status defaults to OK.
        Task<JsonElement> Submit(JsonElement order, HttpStatusCode expected = HttpStatusCode.OK) => tenant.Owner.PostJsonAsync("/api/app/tenant-invoice/submit",
            new { orderIds = new[] { order.GetProperty("id").GetGuid() }, title = "人然泰教育", taxNo = "91110108MA01ABCDE1", sourceFileId = sourceId }, expected);

        var request = await Submit(orders[0]);
        var id = request.GetProperty("id").GetGuid();
        var requestNo = request.GetProperty("requestNo").GetString()!;
        Assert.Equal("invoice.pdf", request.GetProperty("sourceFileName").GetString());
        Assert.Equal(ReviewTicketStatus.Pending, await TicketStatusAsync(admin, requestNo));
        // Claiming an order already held by a pending request is refused, and the error message
        // names that order's number.
        var twice = await Submit(orders[0], HttpStatusCode.Forbidden);
        Assert.Contains(orders[0].GetProperty("orderNo").GetString()!, twice.GetProperty("error").GetProperty("message").GetString());
        // Issuing before approval is refused.
        await admin.PostJsonAsync($"/api/app/invoice/{id}/issue", new { invoiceNo = "24110000000012345678" }, HttpStatusCode.Forbidden);

        var approved = await admin.PostJsonAsync($"/api/app/invoice/{id}/approve", new { remark = "资料齐全" });
        Assert.Equal((int)InvoiceStatus.Approved, approved.GetProperty("status").GetInt32());
        Assert.Equal(tenant.Name, approved.GetProperty("tenantName").GetString());
        Assert.Equal(ReviewTicketStatus.Approved, await TicketStatusAsync(admin, requestNo));
        // The approved request's source file downloads unchanged.
        Assert.Equal(source, await PostBytesAsync(admin, $"/api/app/invoice/{id}/download-source-file"));

        var invoicePdf = InvoiceFileSamples.Pdf(InvoiceFileSamples.InvoiceText);
        var fileId = await UploadAsync(admin, invoicePdf);
        var issued = await admin.PostJsonAsync($"/api/app/invoice/{id}/issue", new { invoiceNo = "24110000000012345678", invoiceFileId = fileId, expressCompany = "顺丰" });
        Assert.Equal((int)InvoiceStatus.Issued, issued.GetProperty("status").GetInt32());
        // The tenant receives the very bytes the admin uploaded as the invoice file.
        Assert.Equal(invoicePdf, await PostBytesAsync(tenant.Owner, $"/api/app/tenant-invoice/{id}/download-my-invoice-file"));
        var inbox = await (await fixture.LoginAsync(tenant: tenant.Name)).GetJsonAsync("/api/app/notices/get-my"); // the school's first account
        // Issuing posts a notice whose title carries the request number.
        Assert.Contains(inbox.GetProperty("items").EnumerateArray(), n => n.GetProperty("title").GetString() == "发票已开具：" + requestNo);

        // Rejected through its ticket: the order can be claimed again.
        var second = await Submit(orders[1]);
        var rejected = await admin.PostJsonAsync($"/api/app/invoice/{second.GetProperty("id").GetGuid()}/reject", new { reason = "抬头有误" });
        // The rejection reason is stored as the review remark.
        Assert.Equal("抬头有误", rejected.GetProperty("reviewRemark").GetString());
        Assert.Equal(ReviewTicketStatus.Rejected, await TicketStatusAsync(admin, second.GetProperty("requestNo").GetString()!));

        // Cancelled by the tenant: the pending ticket is withdrawn.
        var third = await Submit(orders[2]);
        var cancelled = await tenant.Owner.PostJsonAsync($"/api/app/tenant-invoice/{third.GetProperty("id").GetGuid()}/cancel-my");
        // Cancellation moves the request to Cancelled.
        Assert.Equal((int)InvoiceStatus.Cancelled, cancelled.GetProperty("status").GetInt32());
        Assert.Equal(ReviewTicketStatus.Withdrawn, await TicketStatusAsync(admin, third.GetProperty("requestNo").GetString()!));

        var overview = await tenant.Owner.GetJsonAsync("/api/app/tenant-invoice/get-overview");
        // Only the first request was issued, so 120 is issued. Rejection and cancellation freed
        // the other two orders, leaving 360 − 120 = 240 invoiceable.
        Assert.Equal(120m, overview.GetProperty("issuedAmount").GetDecimal());
        Assert.Equal(240m, overview.GetProperty("invoiceableAmount").GetDecimal());
        var stats = await admin.GetJsonAsync("/api/app/invoice/get-stats");
        // Stats count across every test on the shared server, so only a lower bound holds.
        Assert.True(stats.GetProperty("issuedCount").GetInt32() >= 1);
        var listed = await admin.GetJsonAsync($"/api/app/invoice/get-list?tenantId={tenant.Id}&status={(int)InvoiceStatus.Issued}");
        // The file name comes from UploadAsync, which names every upload "invoice.pdf".
        Assert.Equal("invoice.pdf", Assert.Single(listed.GetProperty("items").EnumerateArray()).GetProperty("invoiceFileName").GetString());
    }
}
