/*
 * A tenant's files over HTTP: the file manager (deduplicated uploads, download, the blob removed
 * with its last reference) and its storage quota, invoice file uploads with their type check, and
 * invoice recognition of a PDF text layer and of an image through the OCR gateway stand-in
 * (stubs/ExternalServices), with the OCR settings, options, logs and error paths.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using RenraTia.AppFileDescriptors;
using Volo.Abp.BlobStoring;

namespace RenraTia.Saas;

[Collection(RenraTiaCollection.Name)]
public class FilesAndOcrTests(RenraTiaTestFixture fixture)
{
    private const string OcrGateway = "http://localhost:5199/ocr/invoice";

    /// <summary>
    /// The file is posted as the multipart field "file". An empty body gives a default element, and
    /// Clone keeps the parsed element usable after the JsonDocument that produced it.
    /// </summary>
    private static async Task<(HttpStatusCode Status, JsonElement Body)> UploadAsync(HttpClient client, string url, byte[] bytes, string fileName, string contentType = "application/octet-stream")
    {
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        var response = await client.PostAsync(url, new MultipartFormDataContent { { file, "file", fileName } });
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    [Fact]
    public async Task File_manager_deduplicates_uploads_keeps_the_storage_quota_and_removes_a_blob_with_its_last_reference()
    {
        var admin = await fixture.LoginAsync();
        // An edition with a 1 MB storage quota; three 600,000-byte files cannot all fit.
        var edition = await SaasTestKit.CreateEditionAsync(admin, "disk" + SaasTestKit.Tag(), 10, maxStorageMb: 1);
        var tenant = await fixture.CreateTenantAsync("RenraTia.FileManager", "RenraTia.FileManager.Upload", "RenraTia.FileManager.Delete");
        await SaasTestKit.SubscribeAsync(admin, tenant.Id, edition, null);
        var content = new byte[600_000];
        Random.Shared.NextBytes(content);

        // The second upload has the same bytes as the first, so it reuses the first upload's blob.
        // The third has different bytes (all zeros) and would raise stored bytes to 1,200,000,
        // over the quota.
        var (_, first) = await UploadAsync(tenant.Owner, "/api/app/file-manager/upload", content, "a.bin");
        var (_, copy) = await UploadAsync(tenant.Owner, "/api/app/file-manager/upload", content, "b.bin");
        var (status, refused) = await UploadAsync(tenant.Owner, "/api/app/file-manager/upload", new byte[600_000], "c.bin");
        Assert.Equal(HttpStatusCode.Forbidden, status);
        Assert.Equal("RenraTia:Saas:StorageQuotaExceeded", refused.GetProperty("error").GetProperty("code").GetString());

        var list = await tenant.Owner.GetJsonAsync("/api/app/file-manager/get-list?filterText=.bin");
        Assert.Equal(2, list.GetProperty("totalCount").GetInt32());
        var quota = await admin.GetJsonAsync($"/api/app/tenant-subscriptions/get-quota?tenantId={tenant.Id}");
        // Two descriptors exist, but the shared blob counts once toward the quota: 600,000 bytes,
        // not 1,200,000.
        Assert.Equal(600_000, quota.GetProperty("currentStorageBytes").GetInt64());

        var firstId = first.GetProperty("id").GetGuid();
        var copyId = copy.GetProperty("id").GetGuid();
        var blobName = await fixture.WithUnitOfWorkAsync(async sp =>
            (await sp.GetRequiredService<Volo.Abp.Domain.Repositories.IRepository<AppFileDescriptor, Guid>>().GetAsync(copyId)).BlobName!, tenantId: tenant.Id);
        // The copy points at the blob named after the first upload's id, which shows the content
        // was stored only once.
        Assert.Equal($"{firstId:N}.bin", blobName);
        await tenant.Owner.DeleteJsonAsync($"/api/app/file-manager/{firstId}/delete");
        // Deleting the first descriptor leaves the blob in place, because the copy still
        // references it and downloads the full content.
        Assert.Equal(content, await (await tenant.Owner.PostAsync($"/api/app/file-manager/{copyId}/download", null)).Content.ReadAsByteArrayAsync());
        await tenant.Owner.DeleteJsonAsync($"/api/app/file-manager/{copyId}/delete");
        // After the last reference is deleted, the blob is gone. The check runs in the tenant's
        // context, where the file container is scoped.
        Assert.False(await fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IBlobContainer<RenraTiaFileContainer>>().ExistsAsync(blobName), tenantId: tenant.Id));
    }

    [Fact]
    public async Task Invoice_files_are_checked_by_type_and_read_back()
    {
        var tenant = await fixture.CreateTenantAsync();
        var pdf = InvoiceFileSamples.Pdf("发票");
        var (_, uploaded) = await UploadAsync(tenant.Owner, "/api/app/invoice-file/upload", pdf, "dir/发票.pdf", "application/pdf");
        // The directory part of the upload name is dropped, leaving only the file name.
        Assert.Equal("发票.pdf", uploaded.GetProperty("name").GetString());
        Assert.Equal(pdf, await tenant.Owner.GetByteArrayAsync($"/api/app/invoice-file/{uploaded.GetProperty("id").GetGuid()}/get-download"));

        var (status, refused) = await UploadAsync(tenant.Owner, "/api/app/invoice-file/upload", [1, 2], "run.exe");
        Assert.Equal(HttpStatusCode.Forbidden, status);
        Assert.Equal("RenraTia:InvoiceFile:UnsupportedType", refused.GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public async Task Invoices_are_recognized_from_a_pdf_text_layer_and_an_image_through_the_gateway()
    {
        var admin = await fixture.LoginAsync();
        // Engine, size limit and gateway are set together, so both PDF and image recognition are
        // available to the tenant below.
        await admin.PostJsonAsync("/api/app/invoice-ocr-settings/set", new
        {
            engine = "pdf-text", maxFileSizeMb = 5, gatewayUrl = OcrGateway, gatewayApiKey = "renratia-ocr-dev-key", gatewayTimeoutSeconds = 10
        });
        var settings = await admin.GetJsonAsync("/api/app/invoice-ocr-settings/get");
        Assert.True(settings.GetProperty("gatewayApiKeyConfigured").GetBoolean());
        // The probe calls the configured gateway address and reports whether it answered.
        Assert.True((await admin.PostJsonAsync("/api/app/invoice-ocr-settings/probe-gateway")).GetProperty("reachable").GetBoolean());

        var tenant = await fixture.CreateTenantAsync("RenraTia.MyInvoices");
        var (_, pdf) = await UploadAsync(tenant.Owner, "/api/app/invoice-ocr/recognize", InvoiceFileSamples.Pdf(InvoiceFileSamples.InvoiceText), "invoice.pdf", "application/pdf");
        // The response body is the failure message, so a failed recognition shows the reason.
        Assert.True(pdf.TryGetProperty("success", out var ok) && ok.GetBoolean(), pdf.ToString());
        var fields = pdf.GetProperty("fields");
        Assert.Equal("24110000000012345678", fields.GetProperty("invoiceNo").GetString());
        Assert.Equal("2024-05-06", fields.GetProperty("invoiceDate").GetString());
        Assert.Equal("北京人然泰教育科技有限公司", fields.GetProperty("title").GetString());
        Assert.Equal("91310000MA1FL12345", fields.GetProperty("sellerTaxNo").GetString());
        Assert.Equal("300.00", fields.GetProperty("totalAmount").GetString());
        Assert.Equal("16.98", fields.GetProperty("taxAmount").GetString());
        Assert.Equal("叁佰圆整", fields.GetProperty("totalAmountInWords").GetString());
        Assert.Empty(pdf.GetProperty("warnings").EnumerateArray());

        // Raising the tax from 16.98 to 26.98 makes the amounts disagree with the 300.00 total,
        // which gives one warning while the other fields are still read.
        var wrongSum = InvoiceFileSamples.InvoiceText.Replace("¥16.98", "¥26.98");
        var (_, image) = await UploadAsync(tenant.Owner, "/api/app/invoice-ocr/recognize", InvoiceFileSamples.Png(wrongSum), "invoice.png", "image/png");
        Assert.Equal(2, image.GetProperty("engineKind").GetInt32());
        Assert.Equal("24110000000012345678", image.GetProperty("fields").GetProperty("invoiceNo").GetString());
        Assert.Contains("不一致", Assert.Single(image.GetProperty("warnings").EnumerateArray()).GetString());

        var (_, blank) = await UploadAsync(tenant.Owner, "/api/app/invoice-ocr/recognize", InvoiceFileSamples.Pdf("收据"), "blank.pdf", "application/pdf");
        // A PDF whose text holds no invoice content is answered normally, with success false
        // rather than an error status.
        Assert.False(blank.GetProperty("success").GetBoolean());
        var (status, wrongType) = await UploadAsync(tenant.Owner, "/api/app/invoice-ocr/recognize", [1], "invoice.txt");
        Assert.Equal(HttpStatusCode.Forbidden, status);
        Assert.Equal("RenraTia:030001", wrongType.GetProperty("error").GetProperty("code").GetString());

        var options = await tenant.Owner.GetJsonAsync("/api/app/invoice-ocr/get-options");
        Assert.True(options.GetProperty("imageOcrEnabled").GetBoolean());
        Assert.Equal(5, options.GetProperty("maxFileSizeMb").GetInt32());
        var logs = (await tenant.Owner.GetJsonAsync("/api/app/invoice-ocr/get-recent-logs")).EnumerateArray().ToList();
        // The recent logs run newest first: the failed blank PDF, then the image, then the first
        // PDF. The .txt upload, refused by type, adds no log entry.
        Assert.Equal([false, true, true], logs.Select(l => l.GetProperty("success").GetBoolean()));

        // Engine "none" switches recognition off. The finally block switches pdf-text back on, so
        // later tests on the shared database still find recognition enabled.
        await admin.PostJsonAsync("/api/app/invoice-ocr-settings/set", new { engine = "none", gatewayUrl = OcrGateway });
        try
        {
            var (_, disabled) = await UploadAsync(tenant.Owner, "/api/app/invoice-ocr/recognize", InvoiceFileSamples.Pdf("发票"), "a.pdf");
            Assert.Equal("RenraTia:030003", disabled.GetProperty("error").GetProperty("code").GetString());
        }
        finally
        {
            await admin.PostJsonAsync("/api/app/invoice-ocr-settings/set", new { engine = "pdf-text" });
        }
    }
}
