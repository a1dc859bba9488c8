/*
 * States and kinds of the education domain. Where the files name one state two ways, the second
 * name is an alias of the first (same value).
 */
namespace RenraTia.Education;

public enum TermStatus
{
    Upcoming = 0,
    Active = 1,
    Archived = 2
}

public enum ClassStatus
{
    /// <summary>筹备中：可编辑、可删除。</summary>
    Preparing = 0,
    /// <summary>已开班。</summary>
    Open = 1,
    /// <summary>已结班：只读。</summary>
    Closed = 2,
    Deleted = 3
}

public enum CourseBillingType
{
    /// <summary>按课次。</summary>
    Session = 0,
    Count = Session,
    PerSession = Session,
    BySession = Session,
    /// <summary>课时包。</summary>
    Package = 1,
    /// <summary>储值（按金额）。</summary>
    Recharge = 2,
    TopUp = Recharge,
    Quantity = Session,
    /// <summary>课次 + 金额。</summary>
    Mixed = 3,
    QuantityAndAmount = Mixed,
    McPrepaid = 4,
    McPostpaid = 5
}

public enum LessonStatus
{
    /// <summary>待上课。</summary>
    Scheduled = 0,
    Pending = Scheduled,
    Completed = 1,
    Cancelled = 2
}

public enum EnrollmentStatus
{
    Applied = 0,
    /// <summary>在读。</summary>
    Active = 1,
    Studying = Active,
    Enrolled = Active,
    Completed = 2,
    /// <summary>停课。</summary>
    Suspended = 3,
    /// <summary>退学。</summary>
    Withdrawn = 4
}

public enum Gender
{
    NotSet = 0,
    Male = 1,
    Female = 2
}

public enum InstructorTitle
{
    Junior = 0,
    Intermediate = 1,
    Senior = 2,
    Principal = 3
}

public enum InstructorStatus
{
    Active = 0,
    Suspended = 1,
    Resigned = 2
}
