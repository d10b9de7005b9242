using System.Collections.Generic;

namespace MiteRa.Desktop;

/// <summary>Email-mall üzrə bir şablon.</summary>
public sealed record EmailTemplate(long Id, string Name, string Subject, string Html, List<EmailFile> Files);
