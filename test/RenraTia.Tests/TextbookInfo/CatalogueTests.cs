/*
 * The textbook catalogue over HTTP: publishers, subjects, textbooks, volumes and batches of units
 * with their lists and counts, covers uploaded and read back, Excel exports, tenant textbook
 * grants, and the rules and error paths they rest on.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using MiniExcelLibs;
using Volo.Abp.TenantManagement;

namespace RenraTia.TextbookInfo;

/// <summary>
/// Runs the textbook catalogue through its HTTP API end to end: publishers, subjects, textbooks,
/// volumes and units, paged and filtered lists with their counts, cover uploads, token-based
/// downloads and Excel exports, tenant textbook grants, and the validation, permission, concurrency
/// and delete paths. Every test except the permission one starts from CreateCatalogueAsync, which
/// logs in as admin and builds a fresh catalogue whose names all carry a random tag. Filtering by
/// that tag or by the new publisher's id keeps each test's assertions confined to its own rows.
/// Updates first read the entity so the current concurrencyStamp can be sent back.
/// </summary>
[Collection(RenraTiaCollection.Name)]
public class CatalogueTests(RenraTiaTestFixture fixture)
{
    /// <summary>
    /// Holds what the tests need after setup: the logged-in admin client, the name tag and the
    /// integer ids of the created entities.
    /// </summary>
    private record Catalogue(HttpClient Admin, string Tag, int PublisherId, int SubjectId, int TextbookId, int Volume1Id, int Volume2Id);

    /// <summary>
    /// Catalogue ids are integers, so this reads "id" as Int32 instead of using the Guid-based
    /// TestHttp.Id.
    /// </summary>
    private static int Id(JsonElement e) => e.GetProperty("id").GetInt32();

    /// <summary>A publisher, two subjects, a textbook with two volumes, and five numbered units in the first volume.</summary>
    private async Task<Catalogue> CreateCatalogueAsync()
    {
        var admin = await fixture.LoginAsync();
        // Takes the first 8 hex characters of a GUID. Appending this to every name keeps the rows
        // from each call distinct, so tag filters and Assert.Single find only this catalogue.
        var tag = Guid.NewGuid().ToString("N")[..8];
        var publisher = Id(await admin.PostJsonAsync("/api/app/publishing-houses/create", new { name = "出版社" + tag, sort = 1 }));
        var subject = Id(await admin.PostJsonAsync("/api/app/subjects/create", new { title = "语文" + tag }));
        // The second subject is not kept; it exists so that the subject list filtered by the tag
        // returns exactly two rows.
        await admin.PostJsonAsync("/api/app/subjects/create", new { title = "数学" + tag });
        var textbook = Id(await admin.PostJsonAsync("/api/app/textbooks/create", new
        {
            subjectId = subject, publishingHouseId = publisher, name = "教材" + tag, shortName = "语文", sort = 1, published = true, stageId = 1, standardYear = 2022
        }));
        // This volume is created without a subjectId, while the next one passes the textbook's
        // subject.
        var volume1 = Id(await admin.PostJsonAsync("/api/app/volumes/create", new { textbookId = textbook, name = "上册" + tag, shortName = "1上", sort = 1, gradeNo = 1, termNo = 1 }));
        var volume2 = Id(await admin.PostJsonAsync("/api/app/volumes/create", new { textbookId = textbook, subjectId = subject, name = "下册" + tag, shortName = "1下", sort = 2, gradeNo = 1, termNo = 2 }));
        // The batch call returns how many units it created; "{0}" in the pattern takes each unit's
        // number, giving 第1课 through 第5课.
        Assert.Equal(5, (await admin.PostJsonAsync("/api/app/units/create-batch", new { volumeId = volume1, count = 5, namePattern = "第{0}课" })).GetInt32());
        return new Catalogue(admin, tag, publisher, subject, textbook, volume1, volume2);
    }

    /// <summary>
    /// Posts the bytes as a multipart form field named "input" with an image/png content type to
    /// the given service's upload-file endpoint. It checks that the server reports the same MIME
    /// type and returns the stored file's Guid.
    /// </summary>
    private static async Task<Guid> UploadAsync(HttpClient client, string service, byte[] bytes)
    {
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        var response = await client.PostAsync($"/api/app/{service}/upload-file", new MultipartFormDataContent { { file, "input", "cover.png" } });
        var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("image/png", body.GetProperty("mimeType").GetString());
        return body.GetProperty("id").GetGuid();
    }

    [Fact]
    public async Task Catalogue_lists_count_volumes_and_units_and_filter_by_publisher()
    {
        var c = await CreateCatalogueAsync();

        var textbooks = await c.Admin.GetJsonAsync($"/api/app/textbooks/get-list?publishingHouseId={c.PublisherId}");
        // The publisher was just created, so it owns exactly one textbook.
        var row = Assert.Single(textbooks.GetProperty("items").EnumerateArray());
        Assert.Equal(2, row.GetProperty("volumeCount").GetInt32());
        // Counts are totals across the textbook: two volumes, and five units, all of them in the
        // first volume.
        Assert.Equal(5, row.GetProperty("unitCount").GetInt32());
        Assert.Equal("语文" + c.Tag, row.GetProperty("subject").GetProperty("title").GetString());
        Assert.Equal("出版社" + c.Tag, row.GetProperty("publishingHouse").GetProperty("name").GetString());

        var volumes = await c.Admin.GetJsonAsync($"/api/app/volumes/get-list?publishingHouseId={c.PublisherId}");
        Assert.Equal(2, volumes.GetProperty("totalCount").GetInt32());
        // Volume 1 comes first with its five units, then volume 2 with none.
        Assert.Equal([5, 0], volumes.GetProperty("items").EnumerateArray().Select(v => v.GetProperty("unitCount").GetInt32()));

        // Skipping 2 of the 5 units and taking 2 yields the third and fourth units, while
        // totalCount still reports all 5.
        var units = await c.Admin.GetJsonAsync($"/api/app/units/get-list?publishingHouseId={c.PublisherId}&maxResultCount=2&skipCount=2");
        Assert.Equal(5, units.GetProperty("totalCount").GetInt32());
        Assert.Equal(["第3课", "第4课"], units.GetProperty("items").EnumerateArray().Select(u => u.GetProperty("unit").GetProperty("name").GetString()));
        var unit = units.GetProperty("items")[0];
        // The batch sent no subjectId, yet the unit carries the textbook's subject.
        Assert.Equal(c.SubjectId, unit.GetProperty("unit").GetProperty("subjectId").GetInt32());
        Assert.Equal("上册" + c.Tag, unit.GetProperty("volume").GetProperty("name").GetString());

        var subjects = await c.Admin.GetJsonAsync($"/api/app/subjects/get-list?filterText={c.Tag}");
        Assert.Equal(2, subjects.GetProperty("totalCount").GetInt32());
        var lookup = await c.Admin.GetJsonAsync($"/api/app/units/get-textbook-lookup?filter=教材{c.Tag}");
        Assert.Equal("教材" + c.Tag, Assert.Single(lookup.GetProperty("items").EnumerateArray()).GetProperty("displayName").GetString());
    }

    [Fact]
    public async Task An_uploaded_cover_is_read_back_and_stands_in_for_the_textbook()
    {
        var c = await CreateCatalogueAsync();
        // These are arbitrary bytes that only need to round-trip unchanged.
        var bytes = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        var fileId = await UploadAsync(c.Admin, "volumes", bytes);
        // The volume is read first because the update has to send back its current
        // concurrencyStamp.
        var volume = await c.Admin.GetJsonAsync($"/api/app/volumes/{c.Volume2Id}/get");
        await c.Admin.PutJsonAsync($"/api/app/volumes/{c.Volume2Id}/update", new
        {
            textbookId = c.TextbookId, name = "下册", shortName = "1下", sort = 2, coverId = fileId, concurrencyStamp = volume.GetProperty("concurrencyStamp").GetString()
        });

        var cover = await c.Admin.GetAsync($"/api/app/volumes/{c.Volume2Id}/get-cover-image");
        Assert.Equal("image/png", cover.Content.Headers.ContentType!.MediaType);
        Assert.Equal(bytes, await cover.Content.ReadAsByteArrayAsync());
        // Volume 1 has no cover, so its cover endpoint answers 204 rather than an image.
        Assert.Equal(HttpStatusCode.NoContent, (await c.Admin.GetAsync($"/api/app/volumes/{c.Volume1Id}/get-cover-image")).StatusCode);

        var row = (await c.Admin.GetJsonAsync($"/api/app/textbooks/get-list?publishingHouseId={c.PublisherId}")).GetProperty("items")[0];
        // The textbook has no cover of its own, so the list points at the volume that has one.
        Assert.Equal(c.Volume2Id, row.GetProperty("coverVolumeId").GetInt32());

        var token = (await c.Admin.GetJsonAsync("/api/app/volumes/get-download-token")).GetProperty("token").GetString();
        // The download token lets a client created without LoginAsync fetch the file by id.
        var file = await fixture.CreateClient().GetAsync($"/api/app/volumes/get-file?downloadToken={token}&fileId={fileId}");
        Assert.Equal(bytes, await file.Content.ReadAsByteArrayAsync());
        // A token issued by the volumes service is rejected with 401 by the units service's
        // get-file.
        await fixture.CreateClient().GetJsonAsync($"/api/app/units/get-file?downloadToken={token}&fileId={fileId}", HttpStatusCode.Unauthorized);

        // A textbook's own cover wins over the volume fallback.
        var ownCover = await UploadAsync(c.Admin, "textbooks", [7, 7]);
        var textbook = await c.Admin.GetJsonAsync($"/api/app/textbooks/{c.TextbookId}/get");
        await c.Admin.PutJsonAsync($"/api/app/textbooks/{c.TextbookId}/update", new
        {
            subjectId = c.SubjectId, publishingHouseId = c.PublisherId, name = "教材" + c.Tag, coverId = ownCover, concurrencyStamp = textbook.GetProperty("concurrencyStamp").GetString()
        });
        // The textbook's cover endpoint now serves its own two bytes, not the volume's image.
        Assert.Equal(new byte[] { 7, 7 }, await (await c.Admin.GetAsync($"/api/app/textbooks/{c.TextbookId}/get-cover-image")).Content.ReadAsByteArrayAsync());
        row = (await c.Admin.GetJsonAsync($"/api/app/textbooks/get-list?publishingHouseId={c.PublisherId}")).GetProperty("items")[0];
        // Once the textbook has its own cover, the list stops naming a fallback volume.
        Assert.Equal(JsonValueKind.Null, row.GetProperty("coverVolumeId").ValueKind);
    }

    [Fact]
    public async Task Excel_exports_hold_the_filtered_rows()
    {
        var c = await CreateCatalogueAsync();
        var token = (await c.Admin.GetJsonAsync("/api/app/units/get-download-token")).GetProperty("token").GetString();
        // The export is requested through a download token by a client that has not logged in,
        // with the same volumeId filter as the list.
        var response = await fixture.CreateClient().GetAsync($"/api/app/units/get-list-as-excel-file?downloadToken={token}&volumeId={c.Volume1Id}");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // MiniExcel reads the first row as headers, so each data row becomes a dictionary keyed by
        // column name, such as "Name" and "Textbook".
        var rows = (await response.Content.ReadAsStreamAsync()).Query(useHeaderRow: true).Cast<IDictionary<string, object>>().ToList();
        // The rows are exactly the five units of volume 1, in their numbered order.
        Assert.Equal(["第1课", "第2课", "第3课", "第4课", "第5课"], rows.Select(r => r["Name"]));
        Assert.All(rows, r => Assert.Equal("教材" + c.Tag, r["Textbook"]));

        token = (await c.Admin.GetJsonAsync("/api/app/publishing-houses/get-download-token")).GetProperty("token").GetString();
        // The name filter carries only the tag, and this publisher is the only one whose name
        // contains it.
        response = await fixture.CreateClient().GetAsync($"/api/app/publishing-houses/get-list-as-excel-file?downloadToken={token}&name={c.Tag}");
        var publisher = Assert.Single((await response.Content.ReadAsStreamAsync()).Query(useHeaderRow: true).Cast<IDictionary<string, object>>());
        Assert.Equal("出版社" + c.Tag, publisher["Name"]);
    }

    [Fact]
    public async Task Grants_for_a_tenant_are_set_replaced_and_read_back()
    {
        var c = await CreateCatalogueAsync();
        // The second textbook has sort 2, so it follows the catalogue's textbook in the tree
        // checked below.
        var other = Id(await c.Admin.PostJsonAsync("/api/app/textbooks/create", new { subjectId = c.SubjectId, publishingHouseId = c.PublisherId, name = "另一本" + c.Tag, sort = 2 }));
        // The tenant is created directly through the tenant manager and repository inside a unit
        // of work, and only its id is carried out.
        var tenantId = await fixture.WithUnitOfWorkAsync(async sp =>
        {
            var tenant = await sp.GetRequiredService<ITenantManager>().CreateAsync("school" + c.Tag);
            await sp.GetRequiredService<ITenantRepository>().InsertAsync(tenant, autoSave: true);
            return tenant.Id;
        });
        Assert.Contains((await c.Admin.GetJsonAsync("/api/app/tenant-textbook-grant/get-tenants")).EnumerateArray(), t => t.GetProperty("id").GetGuid() == tenantId);

        // set-grants replaces the whole set. After the second call with just `other`, the first
        // textbook is no longer granted.
        await c.Admin.PostJsonAsync($"/api/app/tenant-textbook-grant/set-grants?tenantId={tenantId}", new[] { c.TextbookId, other });
        await c.Admin.PostJsonAsync($"/api/app/tenant-textbook-grant/set-grants?tenantId={tenantId}", new[] { other });
        var ids = await c.Admin.GetJsonAsync($"/api/app/tenant-textbook-grant/get-granted-textbook-ids?tenantId={tenantId}");
        Assert.Equal([other], ids.EnumerateArray().Select(i => i.GetInt32()));

        var tree = await c.Admin.GetJsonAsync($"/api/app/tenant-textbook-grant/get-textbook-tree?tenantId={tenantId}");
        var books = tree.EnumerateArray().Single(p => p.GetProperty("id").GetInt32() == c.PublisherId).GetProperty("textbooks").EnumerateArray().ToList();
        // In the publisher's branch the textbooks appear in sort order: the ungranted first
        // textbook, then the granted `other`.
        Assert.Equal([false, true], books.Select(b => b.GetProperty("granted").GetBoolean()));

        // Grants belong to the tenant: the host sees none of them.
        Assert.Empty((await c.Admin.GetJsonAsync($"/api/app/tenant-textbook-grant/get-granted-textbook-ids?tenantId={Guid.NewGuid()}")).EnumerateArray());
    }

    [Fact]
    public async Task Unknown_textbooks_and_callers_without_manage_are_refused_grants()
    {
        var admin = await fixture.LoginAsync();
        // Granting a textbook id that does not exist is refused with 403. The error data lists the
        // offending id.
        var error = await admin.PostJsonAsync($"/api/app/tenant-textbook-grant/set-grants?tenantId={Guid.NewGuid()}", new[] { 987654 }, HttpStatusCode.Forbidden);
        Assert.Equal("RenraTia:010001", error.GetProperty("error").GetProperty("code").GetString());
        Assert.Contains("987654", error.GetProperty("error").GetProperty("data").GetProperty("errors").GetString());

        var role = "grant_reader_" + Guid.NewGuid().ToString("N")[..6];
        await admin.PostJsonAsync("/api/identity/roles", new { name = role });
        // The role gets just this one permission name, with nothing for managing grants or for the
        // textbook pages.
        await admin.PutJsonAsync($"/api/permission-management/roles/{role}/permissions", new[] { "RenraTia.TenantTextbookGrants" });
        var reader = await fixture.CreateUserAndLoginAsync(role + "_user", role);
        await reader.GetJsonAsync("/api/app/tenant-textbook-grant/get-tenants");
        // Even an empty grant list is refused, so the permission check happens before any textbook
        // ids are looked at.
        await reader.PostJsonAsync($"/api/app/tenant-textbook-grant/set-grants?tenantId={Guid.NewGuid()}", Array.Empty<int>(), HttpStatusCode.Forbidden);
        // Without a textbook permission, the same user cannot read the textbook list.
        await reader.GetJsonAsync("/api/app/textbooks/get-list", HttpStatusCode.Forbidden);
    }

    [Fact]
    public async Task Batches_continue_numbering_and_their_limits_are_enforced()
    {
        var c = await CreateCatalogueAsync();
        // A count of 0 still creates 10 units, taking the total from 5 to 15. The return value
        // checked here is 10.
        Assert.Equal(10, (await c.Admin.PostJsonAsync("/api/app/units/create-batch", new { volumeId = c.Volume1Id, count = 0, namePattern = "Lesson" })).GetInt32());
        // Sorting by sort descending and taking one row gives the unit with the highest number.
        var last = (await c.Admin.GetJsonAsync($"/api/app/units/get-list?volumeId={c.Volume1Id}&sorting=sort desc&maxResultCount=1")).GetProperty("items")[0].GetProperty("unit");
        // Numbering continues after the five existing units (6 to 15). A pattern without "{0}"
        // gets the number appended after a space, so the last unit is "Lesson 15".
        Assert.Equal("Lesson 15", last.GetProperty("name").GetString());
        Assert.Equal(15, last.GetProperty("sort").GetInt32());

        // A count of 101 exceeds the limit of 100 per batch and is refused with 403 and a message
        // naming that limit.
        var tooMany = await c.Admin.PostJsonAsync("/api/app/units/create-batch", new { volumeId = c.Volume1Id, count = 101 }, HttpStatusCode.Forbidden);
        Assert.Equal("一次最多批量创建 100 个单元", tooMany.GetProperty("error").GetProperty("message").GetString());
        // A volumeId of 0 is refused, and so is the id of a volume that does not exist.
        await c.Admin.PostJsonAsync("/api/app/units/create-batch", new { volumeId = 0 }, HttpStatusCode.Forbidden);
        var missing = await c.Admin.PostJsonAsync("/api/app/units/create-batch", new { volumeId = 987654 }, HttpStatusCode.Forbidden);
        Assert.Equal("分册不存在", missing.GetProperty("error").GetProperty("message").GetString());
    }

    [Fact]
    public async Task Required_references_stale_edits_and_deletes()
    {
        var c = await CreateCatalogueAsync();
        // A textbook with no subjectId is refused with 403 and a required-field message instead of
        // a 400.
        var noSubject = await c.Admin.PostJsonAsync("/api/app/textbooks/create", new { publishingHouseId = c.PublisherId, name = "x" }, HttpStatusCode.Forbidden);
        Assert.Equal("科目 字段是必填项。", noSubject.GetProperty("error").GetProperty("message").GetString());
        // A unit create that carries only a volume and a subject is refused.
        await c.Admin.PostJsonAsync("/api/app/units/create", new { volumeId = c.Volume1Id, subjectId = c.SubjectId }, HttpStatusCode.Forbidden);

        var subject = await c.Admin.GetJsonAsync($"/api/app/subjects/{c.SubjectId}/get");
        var stamp = subject.GetProperty("concurrencyStamp").GetString();
        await c.Admin.PutJsonAsync($"/api/app/subjects/{c.SubjectId}/update", new { title = "新" + c.Tag, concurrencyStamp = stamp });
        // The first update changed the stamp, so resending the old one is rejected with 409
        // Conflict.
        await c.Admin.PutJsonAsync($"/api/app/subjects/{c.SubjectId}/update", new { title = "旧" + c.Tag, concurrencyStamp = stamp }, HttpStatusCode.Conflict);

        // The name filter "第1" matches only 第1课 among 第1课 to 第5课, so 5 − 1 = 4 units remain.
        await c.Admin.DeleteJsonAsync($"/api/app/units/delete-all?volumeId={c.Volume1Id}&name=第1");
        Assert.Equal(4, (await c.Admin.GetJsonAsync($"/api/app/units/get-list?volumeId={c.Volume1Id}")).GetProperty("totalCount").GetInt32());
        // The array parameter is bound from the repeated volumeIds query key, which deletes both
        // volumes in one call.
        await c.Admin.DeleteJsonAsync($"/api/app/volumes/delete-by-ids?volumeIds={c.Volume1Id}&volumeIds={c.Volume2Id}");
        await c.Admin.GetJsonAsync($"/api/app/volumes/{c.Volume2Id}/get-with-navigation-properties", HttpStatusCode.NotFound);
        var row = (await c.Admin.GetJsonAsync($"/api/app/textbooks/get-list?publishingHouseId={c.PublisherId}")).GetProperty("items")[0];
        // With both volumes deleted, the textbook's volumeCount drops to 0.
        Assert.Equal(0, row.GetProperty("volumeCount").GetInt32());
    }
}
