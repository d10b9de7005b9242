using System.Collections.Generic;

namespace MiteRa.Desktop;

/// <summary>One email template.</summary>
public sealed record EmailTemplate(long Id, string Name, string Subject, string Html, List<EmailFile> Files);
