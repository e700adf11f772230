/*
 * Declares an empty service class with no members.
 */
namespace DravaFen.Features.MediaCaptureWizard;

public class MediaReviewService
{
}
