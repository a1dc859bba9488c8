/*
 * The prompts of an AI-drafted lesson review: the teacher's role and the rules of the text as the
 * system prompt, the lesson, the student, the rating, the teacher's notes and any earlier review
 * as the user prompt.
 */
using System.Text;

namespace RenraTia.Education;

public record ReviewDraftContext(string StudentName, string ClassName, string CourseName, string LessonNo, int Rating,
    string? Notes, string? ExistingContent);

public static class ReviewPromptBuilder
{
    public const string SystemPrompt =
        "你是培训机构的任课老师，要给学员家长写一段课后点评：称呼学员名字，先肯定本节课的表现，再指出一处可改进之处并给出练习建议；" +
        "语气亲切、具体，与评分相符，不超过 150 字，只输出点评正文。";

    public static (string System, string User) Build(ReviewDraftContext context)
    {
        var user = new StringBuilder()
            .AppendLine($"学员：{context.StudentName}")
            .AppendLine($"课程班级：{context.CourseName} · {context.ClassName}，课次 {context.LessonNo}")
            .AppendLine($"评分：{context.Rating} / 5 星");
        if (!string.IsNullOrWhiteSpace(context.Notes))
        {
            user.AppendLine($"老师课堂记录：{context.Notes.Trim()}");
        }
        if (!string.IsNullOrWhiteSpace(context.ExistingContent))
        {
            user.AppendLine($"已有点评（在此基础上改写）：{context.ExistingContent.Trim()}");
        }
        return (SystemPrompt, user.ToString().TrimEnd());
    }
}
