using System.Collections.Generic;

namespace MiteRa.Desktop;

/// <summary>A send campaign with its recipients and source files.</summary>
public sealed record CampaignDetail(Campaign Campaign, List<Recipient> Recipients, List<CampaignFile>? Files = null);
