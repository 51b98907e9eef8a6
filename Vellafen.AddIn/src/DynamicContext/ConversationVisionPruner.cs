/*
 * Keeps screenshot images in a conversation within a per-request budget by replacing older images
 * inside tool results with a text note. CapturesInOrder scans the messages in order, counts image
 * parts and groups each tool result's images into one capture. StripSupersededScreenshotImages
 * then walks captures newest first, keeps images while the budget allows and rewrites the rest in
 * place. The budget is the smaller of the model's image limit and the number of images that a
 * tenth of the usable context can hold at the per-image token estimate.
 */
using Vellafen.AddIn.Utils;
using Vellafen.Shared;
using FileKind = Vellafen.Shared.ModelFileKind;

namespace Vellafen.AddIn.Core.DynamicContext;

internal static class ConversationVisionPruner
{
	private const string SupersededNote = "[screenshot image omitted — a later capture in this conversation supersedes this view, and the model it showed has changed since. The JSON metadata above still describes what was measured at this point; call capture_model_screenshot if you need to see the model as it stands now.]";

	private const int PixelsPerVisionToken = 750;

	public static readonly int EstimatedTokensPerImageBlock = 691;

	public const int MaxImagesPerCapture = 4;

	public const double MaxContextShareForCarriedImages = 0.1;

	/// <summary>
	/// Once any image is already held, a capture attaches one image. Otherwise the views offered
	/// are clamped between 1 and min(4, imagesPerRequest), with imagesPerRequest raised to at least
	/// 1; for example, 6 views with imagesPerRequest 3 give 3.
	/// </summary>
	public static int ImagesToAttach(int imagesHeld, int imagesPerRequest, int viewsOffered)
	{
		if (imagesHeld > 0)
		{
			return 1;
		}
		return Math.Clamp(viewsOffered, 1, Math.Min(MaxImagesPerCapture, Math.Max(1, imagesPerRequest)));
	}

	public static int ImagesKeptPerRequest(int imagesPerRequest, int usableContextTokens)
	{
		// For example, 200000 usable tokens give 20000 / 691 = 28 images, and with
		// imagesPerRequest 20 the result is 20. Negative inputs clamp to 0.
		int affordable = (int)(usableContextTokens * MaxContextShareForCarriedImages) / EstimatedTokensPerImageBlock;
		return Math.Max(Math.Min(imagesPerRequest, affordable), 0);
	}

	public static void PruneForRound(IEnumerable<ModelMessage>? messages, int imagesPerRequest, int usableContextTokens)
	{
		int stripped = StripSupersededScreenshotImages(messages, imagesPerRequest, usableContextTokens);
		if (stripped != 0)
		{
			Logger.Info($"[Agent] dropped {stripped} superseded screenshot image(s) over the {imagesPerRequest} this model carries. Each one held re-bills {EstimatedTokensPerImageBlock} vision tokens as a cache read; rewriting a capture the wire already sent re-bills every token after it as a cache write, so the drop only pays once the model's own image budget is full.");
		}
	}

	public static int StripSupersededScreenshotImages(IEnumerable<ModelMessage>? messages, int imagesPerRequest, int usableContextTokens)
	{
		List<List<(List<ModelPart>, int)>> captures = CapturesInOrder(messages, out var images);
		// Top-level images are counted here but never stripped. Nothing is stripped while the
		// total image count stays within imagesPerRequest.
		if (captures.Count == 0 || images <= Math.Max(imagesPerRequest, 0))
		{
			return 0;
		}
		int keepBudget = ImagesKeptPerRequest(imagesPerRequest, usableContextTokens);
		int newest = captures.Count - 1;
		int kept = 0;
		int stripped = 0;
		for (int c = newest; c >= 0; c--)
		{
			List<(List<ModelPart>, int)> capture = captures[c];
			int imagesInCapture = ImagesIn(capture);
			int budgetLeft = keepBudget - kept;
			// The newest capture may be kept in part; older captures are kept whole or stripped
			// whole. For example, with a budget of 5 and a newest capture of 4, those 4 are kept;
			// a next capture of 2 exceeds the 1 left and is stripped, while a following capture of
			// 1 still fits and is kept.
			int keepHere = ((c != newest) ? ((imagesInCapture <= budgetLeft) ? imagesInCapture : 0) : Math.Min(imagesInCapture, budgetLeft));
			int keptHere = 0;
			// The walk goes backward, so the images that survive in the newest capture are its
			// later ones.
			for (int j = capture.Count - 1; j >= 0; j--)
			{
				(List<ModelPart> parts, int index) = capture[j];
				if (parts[index].File?.Kind == FileKind.Image)
				{
					if (keptHere < keepHere)
					{
						keptHere++;
						continue;
					}
					// The part is replaced inside the tool result's own list, which changes the
					// conversation in place.
					parts[index] = new ModelPart
					{
						Text = SupersededNote
					};
					stripped++;
				}
			}
			kept += keptHere;
		}
		return stripped;
	}

	private static int ImagesIn(List<(List<ModelPart> Parts, int Index)> capture)
	{
		int count = 0;
		foreach (var item in capture)
		{
			List<ModelPart> parts = item.Parts;
			int index = item.Index;
			if (parts[index].File?.Kind == FileKind.Image)
			{
				count++;
			}
		}
		return count;
	}

	public static int CountImageBlocks(IEnumerable<ModelMessage>? messages)
	{
		CapturesInOrder(messages, out var images);
		return images;
	}

	/// <summary>
	/// Only images inside tool-result parts are recorded as capture positions that can be
	/// rewritten; a top-level image only raises the count.
	/// </summary>
	private static List<List<(List<ModelPart> Parts, int Index)>> CapturesInOrder(IEnumerable<ModelMessage>? messages, out int images)
	{
		List<List<(List<ModelPart>, int)>> captures = new List<List<(List<ModelPart>, int)>>();
		images = 0;
		if (messages == null)
		{
			return captures;
		}
		foreach (ModelMessage message in messages.Where((ModelMessage m) => m != null))
		{
			List<ModelPart> parts = message.Parts;
			if (parts == null)
			{
				continue;
			}
			foreach (ModelPart part in parts)
			{
				if (part?.File?.Kind == FileKind.Image)
				{
					images++;
				}
				List<ModelPart> resultParts = part?.ToolResult?.Parts;
				if (resultParts == null)
				{
					continue;
				}
				List<(List<ModelPart>, int)> capture = null;
				for (int i = 0; i < resultParts.Count; i++)
				{
					if (resultParts[i].File?.Kind == FileKind.Image)
					{
						(capture ?? (capture = new List<(List<ModelPart>, int)>())).Add((resultParts, i));
						images++;
					}
				}
				if (capture != null)
				{
					captures.Add(capture);
				}
			}
		}
		return captures;
	}
}
