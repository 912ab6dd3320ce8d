/*
 * Plain data for one exam paper card: its display texts, action labels and the question and answer
 * PDF URLs, with no change notification.
 */
namespace QuameTec.Desktop.Wpf.ViewModels;

public sealed class ExamPaperCardViewModel
{
    public string PaperId { get; set; }
    public string Title { get; set; }
    public string Subtitle { get; set; }
    public string ViewsText { get; set; }
    public string PrimaryActionText { get; set; }
    public string SecondaryActionText { get; set; }
    public string QuestionPdfUrl { get; set; }
    public string AnswerPdfUrl { get; set; }
}
