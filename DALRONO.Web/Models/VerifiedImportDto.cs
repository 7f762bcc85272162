namespace DALRONO.Web.Models;

/// <summary>A verified row of an import, listed by ImportProgressViewModel.</summary>
public class VerifiedImportDto
{
}
