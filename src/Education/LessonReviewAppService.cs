/*
 * Runs the after-class review workflow for one lesson: building a roster view, saving one review
 * per student per lesson, listing reviews, asking an AI model for draft text and sending a
 * finished review to the student's guardians. Each lesson-scoped entry point loads the Lesson
 * first and passes it to EnsureLessonAccessAsync, which admits only the lesson's assigned teacher
 * or a holder of the Manage permission. Create and explicit notify both end in
 * NotifyGuardianSafeAsync, which never throws and sets GuardianNotified only after at least one
 * message goes out. The listing applies the same teacher-or-manager rule inside its query.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using RenraTia.Platform.Ai;
using RenraTia.Platform.Messaging;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Users;

namespace RenraTia.Education;

/// <summary>
/// 课后点评 + AI 草稿。
///
/// 权限：Lesson 归属教师（lesson.TeacherId == 当前用户）或具备
/// LessonReviews.Manage 自动通过；否则 BusinessException。
/// AI 草稿复用 AiSettingsStore + AiChatClient + AiInvocationRecorder；未配置时抛出 AiNotConfigured。
/// 通知：勾选通知且 GuardianNotified=false 时发送给学员监护人；成功后写 GuardianNotified。
/// </summary>
[Authorize("RenraTia.LessonReviews")]
public class LessonReviewAppService : RenraTiaAppService, ILessonReviewAppService
{
    /// <summary>课后点评通知模板。</summary>
    public const string LessonReviewTemplateCode = "Education.LessonReview";

    private readonly IRepository<Lesson, Guid> _lessonRepository;
    private readonly IRepository<AttendanceRecord, Guid> _attendanceRepository;
    private readonly IRepository<LessonReview, Guid> _reviewRepository;
    private readonly IRepository<ClassEnrollment, Guid> _enrollmentRepository;
    private readonly IRepository<Guardian, Guid> _guardianRepository;
    private readonly IMessageDispatcher _dispatcher;
    private readonly AiSettingsStore _aiSettingsStore;
    private readonly AiChatClient _aiClient;
    private readonly AiInvocationRecorder _aiRecorder;

    public LessonReviewAppService(
        IRepository<Lesson, Guid> lessonRepository,
        IRepository<AttendanceRecord, Guid> attendanceRepository,
        IRepository<LessonReview, Guid> reviewRepository,
        IRepository<ClassEnrollment, Guid> enrollmentRepository,
        IRepository<Guardian, Guid> guardianRepository,
        IMessageDispatcher dispatcher,
        AiSettingsStore aiSettingsStore,
        AiChatClient aiClient,
        AiInvocationRecorder aiRecorder)
    {
        _lessonRepository = lessonRepository;
        _attendanceRepository = attendanceRepository;
        _reviewRepository = reviewRepository;
        _enrollmentRepository = enrollmentRepository;
        _guardianRepository = guardianRepository;
        _dispatcher = dispatcher;
        _aiSettingsStore = aiSettingsStore;
        _aiClient = aiClient;
        _aiRecorder = aiRecorder;
    }

    /// <inheritdoc />
    public virtual async Task<LessonReviewWorkspaceDto> GetWorkspaceAsync(Guid lessonId)
    {
        // GetAsync throws on an unknown id, so access is only ever checked against an existing
        // lesson.
        var lesson = await _lessonRepository.GetAsync(lessonId);
        await EnsureLessonAccessAsync(lesson);

        var dto = new LessonReviewWorkspaceDto
        {
            Id = lesson.Id,
            LessonNo = lesson.LessonNo,
            ClassId = lesson.ClassId,
            ClassName = lesson.ClassName,
            CourseName = lesson.CourseName,
            TeacherName = lesson.TeacherName,
            LessonDate = lesson.LessonDate,
            StartTimeText = lesson.StartTime.ToString("HH:mm"),
            EndTimeText = lesson.EndTime.ToString("HH:mm"),
            Status = lesson.Status
        };

        // The roster comes from the class's active enrollments, not from attendance, so students
        // with no attendance record still appear, with a null AttendanceStatus.
        var enrollments = await _enrollmentRepository.GetListAsync(
            x => x.ClassId == lesson.ClassId && x.Status == EnrollmentStatus.Active);
        var attendance = await _attendanceRepository.GetListAsync(x => x.LessonId == lessonId);
        // Attendance is keyed by StudentId, so each student is expected to have at most one record
        // for this lesson.
        var records = attendance.ToDictionary(x => x.StudentId);

        var reviews = await _reviewRepository.GetListAsync(x => x.LessonId == lessonId);
        // When a student has several reviews for the lesson, only the most recently created one is
        // shown.
        var reviewByStudent = reviews
            .GroupBy(x => x.StudentId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.CreationTime).First());

        foreach (var enrollment in enrollments.OrderBy(x => x.StudentName))
        {
            records.TryGetValue(enrollment.StudentId, out var r);
            reviewByStudent.TryGetValue(enrollment.StudentId, out var existing);

            // RemainingSessions is filled only for BySession or Package billing and is null for
            // any other billing type; Review is null when the student has no review yet.
            dto.Roster.Add(new LessonReviewRosterItemDto
            {
                StudentId = enrollment.StudentId,
                StudentName = enrollment.StudentName,
                EnrollmentId = enrollment.Id,
                AttendanceStatus = r?.Status,
                RemainingSessions = enrollment.BillingType is CourseBillingType.BySession or CourseBillingType.Package
                    ? enrollment.RemainingSessions
                    : null,
                Review = existing is null ? null : ToDto(existing)
            });
        }

        return dto;
    }

    /// <inheritdoc />
    public virtual async Task<LessonReviewDto> CreateAsync(CreateUpdateLessonReviewInput input)
    {
        // Input is checked before any lookup, so a bad rating or blank content fails without
        // touching the repositories.
        ValidateInput(input);

        var lesson = await _lessonRepository.GetAsync(input.LessonId);
        await EnsureLessonAccessAsync(lesson);

        // Reviews can only be written once the lesson is Completed; any other status throws with
        // the lesson number attached.
        if (lesson.Status != LessonStatus.Completed)
        {
            throw new BusinessException("RenraTia:Education:ReviewLessonNotCompleted")
                .WithData("lessonNo", lesson.LessonNo);
        }

        // The student must have an attendance record for this lesson, and its StudentName and
        // EnrollmentId are copied into a new review.
        var record = await _attendanceRepository.FindAsync(
            x => x.LessonId == input.LessonId && x.StudentId == input.StudentId)
            ?? throw new BusinessException("RenraTia:Education:ReviewStudentNotAttended")
                .WithData("lessonNo", lesson.LessonNo);

        // Create acts as an upsert: a second submit for the same lesson and student edits the
        // existing review instead of adding another, and can still notify if that review was never
        // sent.
        var existing = await _reviewRepository.FindAsync(
            x => x.LessonId == input.LessonId && x.StudentId == input.StudentId);
        if (existing is not null)
        {
            // Content is trimmed before saving, so "  Good work " is stored as "Good work".
            existing.Update(input.Rating, input.Content.Trim());
            await _reviewRepository.UpdateAsync(existing);
            // The edit is persisted before notifying, and notification errors are swallowed, so
            // the edit is kept even if no message goes out.
            await NotifyGuardianSafeAsync(existing, input.NotifyGuardian);
            return ToDto(existing);
        }

        // The reviewer is the current user, and a null UserName is stored as "system".
        var review = new LessonReview(
            GuidGenerator.Create(),
            CurrentTenant.Id,
            lesson.Id,
            lesson.LessonNo,
            lesson.ClassId,
            lesson.ClassName,
            record.StudentId,
            record.StudentName,
            record.EnrollmentId,
            input.Rating,
            input.Content.Trim(),
            CurrentUser.GetId(),
            CurrentUser.UserName ?? "system");

        await _reviewRepository.InsertAsync(review);
        await NotifyGuardianSafeAsync(review, input.NotifyGuardian);
        return ToDto(review);
    }

    /// <inheritdoc />
    [Authorize("RenraTia.LessonReviews.Manage")]
    public virtual async Task<LessonReviewDto> UpdateAsync(Guid id, CreateUpdateLessonReviewInput input)
    {
        ValidateInput(input);

        var review = await _reviewRepository.GetAsync(id);
        // A LessonId of Guid.Empty skips this check, and any other id must match the review's own
        // lesson. This path requires Manage, calls no EnsureLessonAccessAsync and sends no
        // notification.
        if (input.LessonId != Guid.Empty && input.LessonId != review.LessonId)
        {
            throw new BusinessException("RenraTia:Education:ReviewLessonMismatch");
        }

        review.Update(input.Rating, input.Content.Trim());
        await _reviewRepository.UpdateAsync(review);
        return ToDto(review);
    }

    /// <inheritdoc />
    public virtual async Task<PagedResultDto<LessonReviewDto>> GetListAsync(GetLessonReviewsInput input)
    {
        var query = await _reviewRepository.GetQueryableAsync();
        // Each filter applies only when its input value is set. To covers its whole day: a To of
        // 15:30 is cut to midnight and moved one day forward, so everything created on that day
        // matches.
        query = query
            .WhereIf(input.LessonId.HasValue, x => x.LessonId == input.LessonId)
            .WhereIf(input.ClassId.HasValue, x => x.ClassId == input.ClassId)
            .WhereIf(input.StudentId.HasValue, x => x.StudentId == input.StudentId)
            .WhereIf(input.MinRating.HasValue, x => x.Rating >= input.MinRating!.Value)
            .WhereIf(input.From.HasValue, x => x.CreationTime >= input.From!.Value)
            .WhereIf(input.To.HasValue, x => x.CreationTime < input.To!.Value.Date.AddDays(1));

        // Managers see every review, and everyone else sees only reviews whose lesson lists them
        // as TeacherId.
        var isManager = await AuthorizationService.IsGrantedAsync("RenraTia.LessonReviews.Manage");
        if (!isManager)
        {
            var currentUserId = CurrentUser.Id;
            var lessons = await _lessonRepository.GetQueryableAsync();
            // The lesson check runs as a subquery inside the same query, so both the count and the
            // page reflect it. A lesson with no TeacherId never matches.
            query = query.Where(x => lessons.Any(l =>
                l.Id == x.LessonId && l.TeacherId.HasValue && l.TeacherId == currentUserId));
        }

        // The count is taken before paging, so the total is the full filtered count.
        var totalCount = await AsyncExecuter.CountAsync(query);
        // A zero or negative page size falls back to 20 and a negative skip to 0. For example,
        // MaxResultCount 0 with SkipCount -5 reads the first 20 rows.
        var maxCount = input.MaxResultCount <= 0 ? 20 : input.MaxResultCount;
        var skipCount = input.SkipCount < 0 ? 0 : input.SkipCount;
        // Ordering by Id after CreationTime keeps the order stable when two reviews share a
        // timestamp, so pages neither overlap nor skip rows.
        var items = await AsyncExecuter.ToListAsync(
            query.OrderByDescending(x => x.CreationTime).ThenByDescending(x => x.Id).Skip(skipCount).Take(maxCount));

        return new PagedResultDto<LessonReviewDto>(
            totalCount,
            items.Select(ToDto).ToList());
    }

    /// <inheritdoc />
    public virtual async Task<LessonReviewDto> NotifyGuardianAsync(Guid id)
    {
        var review = await _reviewRepository.GetAsync(id);
        var lesson = await _lessonRepository.GetAsync(review.LessonId);
        await EnsureLessonAccessAsync(lesson);
        // Sending is forced on here, but a review already marked as notified comes back unchanged
        // without another send.
        await NotifyGuardianSafeAsync(review, notify: true);
        return ToDto(review);
    }

    /// <inheritdoc />
    public virtual async Task<ReviewDraftDto> GenerateDraftAsync(GenerateReviewDraftInput input)
    {
        var lesson = await _lessonRepository.GetAsync(input.LessonId);
        await EnsureLessonAccessAsync(lesson);

        // Drafts need an attendance record, as Create does, but the lesson's status is not checked
        // here.
        var record = await _attendanceRepository.FindAsync(
            x => x.LessonId == input.LessonId && x.StudentId == input.StudentId)
            ?? throw new BusinessException("RenraTia:Education:ReviewStudentNotAttended")
                .WithData("lessonNo", lesson.LessonNo);

        var existing = await _reviewRepository.FindAsync(
            x => x.LessonId == input.LessonId && x.StudentId == input.StudentId);

        // A supplied rating from 1 to 5 is used as given. Otherwise the existing review's rating
        // is used, or 4 when there is none: for example, input 0 with no review gives 4.
        var rating = input.Rating is >= 1 and <= 5
            ? input.Rating
            : (existing?.Rating ?? 4);

        var options = await _aiSettingsStore.GetEffectiveAsync();
        // This check comes after the lesson, access and attendance checks, so those errors surface
        // before AiNotConfigured.
        if (!options.IsConfigured)
        {
            throw new BusinessException("RenraTia:AiNotConfigured");
        }

        var (system, user) = ReviewPromptBuilder.Build(new ReviewDraftContext(
            StudentName: record.StudentName,
            ClassName: lesson.ClassName,
            CourseName: lesson.CourseName,
            LessonNo: lesson.LessonNo,
            Rating: rating,
            Notes: input.Notes,
            ExistingContent: existing?.Content));

        var result = await _aiClient.ChatAsync(options, system, user);
        // The call is recorded before its result is inspected, so failed and empty responses are
        // logged too, tagged "review_draft" with the teacher's notes.
        await _aiRecorder.RecordAsync(options, result, "review_draft", input.Notes);

        // A failed call and a blank reply both throw AiGenerateFailed, with the error text or a
        // fallback placed in the Detail data.
        if (!result.Success || string.IsNullOrWhiteSpace(result.Content))
        {
            Logger.LogWarning("AI 点评草稿生成失败：学员 {Student} / {Error}", record.StudentName, result.Error);
            throw new BusinessException("RenraTia:AiGenerateFailed")
                .WithData("Detail", result.Error ?? "空响应");
        }

        // The draft is only returned and is never saved here.
        return new ReviewDraftDto
        {
            Content = result.Content.Trim(),
            Model = result.Model,
            LatencyMs = result.LatencyMs
        };
    }

    private async Task EnsureLessonAccessAsync(Lesson lesson)
    {
        // A lesson without a TeacherId is reachable only by managers, because HasValue must be
        // true for the teacher match.
        var isTeacher = lesson.TeacherId.HasValue
                        && lesson.TeacherId == CurrentUser.Id;
        var isManager = await AuthorizationService.IsGrantedAsync("RenraTia.LessonReviews.Manage");
        // Either the teacher match or the Manage permission is enough on its own.
        if (!isTeacher && !isManager)
        {
            throw new BusinessException("RenraTia:Education:NotYourLesson")
                .WithData("lessonNo", lesson.LessonNo);
        }
    }

    private static void ValidateInput(CreateUpdateLessonReviewInput input)
    {
        // Ratings run from 1 to 5 inclusive, so 0 or 6 throws with min and max attached to the
        // error.
        if (input.Rating is < 1 or > 5)
        {
            throw new BusinessException("RenraTia:Education:ReviewRatingOutOfRange")
                .WithData("min", 1)
                .WithData("max", 5);
        }

        // Whitespace-only content counts as missing, which matches the Trim applied when saving.
        if (input.Content.IsNullOrWhiteSpace())
        {
            throw new BusinessException("RenraTia:Education:ReviewContentRequired");
        }
    }

    private async Task NotifyGuardianSafeAsync(LessonReview review, bool notify)
    {
        // Returns quietly when no notice is wanted or one was already sent, so repeat submits do
        // not message guardians twice.
        if (!notify || review.GuardianNotified)
        {
            // 若提交时勾选但已通知过 → 幂等成功，不抛错
            return;
        }

        try
        {
            // 仅允许通知学员的监护人：主监护人优先，否则该学员全部监护人（不广播租户内任意用户）
            var guardians = await _guardianRepository.GetListAsync(g => g.StudentId == review.StudentId && g.IsPrimary);
            // Primary guardians are used first, and only a student with no primary guardian falls
            // back to all of their guardians.
            if (guardians.Count == 0)
            {
                guardians = await _guardianRepository.GetListAsync(g => g.StudentId == review.StudentId);
            }

            var sent = 0;
            // At most 10 guardians are messaged per review.
            foreach (var guardian in guardians.Take(10))
            {
                try
                {
                    // Each message goes to the guardian's phone and to their in-app user, filled
                    // with the review's student, class, lesson number, rating and content.
                    var request = new MessageSendRequest
                    {
                        TemplateCode = LessonReviewTemplateCode,
                        Receiver = guardian.Phone,
                        InAppReceiverUserId = guardian.UserId,
                        Model =
                        {
                            ["studentName"] = review.StudentName,
                            ["className"] = review.ClassName,
                            ["lessonNo"] = review.LessonNo,
                            ["rating"] = review.Rating,
                            ["content"] = review.Content
                        }
                    };

                    // A failure for one guardian is logged and the loop moves on, so the other
                    // guardians still receive the message.
                    var result = await _dispatcher.SendAsync(request);
                    if (result.IsSuccess)
                    {
                        sent++;
                    }
                }
                catch (Exception exception)
                {
                    Logger.LogWarning(exception, "点评通知发送失败：学员 {Student} / 监护人 {Guardian}", review.StudentName, guardian.Name);
                }
            }

            // GuardianNotified is set only when at least one send reports success, so if every
            // send fails, a later call tries again.
            if (sent > 0)
            {
                review.MarkNotified();
                await _reviewRepository.UpdateAsync(review);
            }
        }
        catch (Exception exception)
        {
            // Any other error, such as a failed guardian lookup or save, is logged and swallowed,
            // so notification never fails the caller's request.
            Logger.LogWarning(exception, "点评通知推送异常：学员 {Student}", review.StudentName);
        }
    }

    /// <summary>
    /// A review that was never modified reports DateTime.MinValue as LastModificationTime instead
    /// of null.
    /// </summary>
    private static LessonReviewDto ToDto(LessonReview x) => new()
    {
        Id = x.Id,
        LessonId = x.LessonId,
        LessonNo = x.LessonNo,
        ClassId = x.ClassId,
        ClassName = x.ClassName,
        StudentId = x.StudentId,
        StudentName = x.StudentName,
        EnrollmentId = x.EnrollmentId,
        Rating = x.Rating,
        Content = x.Content,
        ReviewerUserId = x.ReviewerUserId,
        ReviewerUserName = x.ReviewerUserName,
        GuardianNotified = x.GuardianNotified,
        CreationTime = x.CreationTime,
        LastModificationTime = x.LastModificationTime ?? DateTime.MinValue
    };
}
