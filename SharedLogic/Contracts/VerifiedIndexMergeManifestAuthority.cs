namespace Lordemex.Contracts;

public class VerifiedIndexMergeManifestAuthority
{
}
