/*
 * States and kinds of attendance, consumption (with the rules' choices), leaves and teacher pay.
 * Where the files name one state two ways, the second name is an alias of the first (same value).
 */
namespace RenraTia.Education;

public enum AttendanceStatus
{
    /// <summary>到课。</summary>
    Attended = 0,
    Present = Attended,
    Absent = 1,
    /// <summary>请假。</summary>
    Leave = 2,
    /// <summary>补课。</summary>
    Makeup = 3,
    /// <summary>迟到（到课）。</summary>
    Late = 4
}

public enum ConsumptionLogType
{
    /// <summary>上课扣课。</summary>
    AttendanceConsume = 0,
    Attendance = AttendanceConsume,
    MakeupConsume = 1,
    /// <summary>到期清零。</summary>
    ExpiryClear = 2,
    /// <summary>人工调整（直接或经审批）。</summary>
    Manual = 3,
    Adjust = Manual
}

public enum ConsumptionAdjustStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2,
    Cancelled = 3
}

/// <summary>扣课单位：每节课一课次，或按课时（课长 / 单课时时长）。</summary>
public enum ConsumptionDeductUnitKind
{
    Session = 0,
    Minutes = 1
}

public enum ConsumptionDeductTimingKind
{
    /// <summary>点名即扣。</summary>
    AtSignIn = 0,
    AfterLesson = 1
}

public enum AbsencePolicyKind
{
    /// <summary>缺勤照常扣课。</summary>
    KeepConsumed = 0,
    NoConsume = 1
}

public enum LeavePolicyKind
{
    /// <summary>请假照常扣课。</summary>
    KeepConsumed = 0,
    NoConsume = 1
}

public enum MakeupPolicyKind
{
    /// <summary>补课不扣课。</summary>
    MakeupForFree = 0,
    Consume = 1
}

public enum ExpiryPolicyKind
{
    /// <summary>过期余额保留。</summary>
    LeaveAlone = 0,
    /// <summary>过期余额清零。</summary>
    ForceZero = 1
}

public enum StudentLeaveStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2,
    Cancelled = 3
}

public enum LeaveApprovalStepStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2,
    Skipped = 3
}

public enum TeacherPayRateType
{
    /// <summary>每课次固定金额。</summary>
    PerLesson = 0,
    /// <summary>每课时（小时）。</summary>
    PerHour = 1,
    /// <summary>每到课人次。</summary>
    PerPerson = 2
}
