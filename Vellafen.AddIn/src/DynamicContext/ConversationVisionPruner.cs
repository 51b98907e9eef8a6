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
	/// A request that already holds images adds a single new view. Otherwise the offered views are
	/// clamped to between 1 and min(4, imagesPerRequest). For example, 3 views with 2 per request
	/// gives 2.
	/// </summary>
	public static int ImagesToAttach(int imagesHeld, int imagesPerRequest, int viewsOffered)
	{
		if (imagesHeld > 0)
		{
			return 1;
		}
		return Math.Clamp(viewsOffered, 1, Math.Min(4, Math.Max(1, imagesPerRequest)));
	}

	/// <summary>
	/// For example, 200000 usable tokens times 0.1 is 20000, and 20000 / 691 gives 28, capped at
	/// imagesPerRequest. The result is never negative.
	/// </summary>
	public static int ImagesKeptPerRequest(int imagesPerRequest, int usableContextTokens)
	{
		int val = (int)((double)usableContextTokens * 0.1) / EstimatedTokensPerImageBlock;
		return Math.Max(Math.Min(imagesPerRequest, val), 0);
	}

	public static void PruneForRound(IEnumerable<ModelMessage>? messages, int imagesPerRequest, int usableContextTokens)
	{
		int num = StripSupersededScreenshotImages(messages, imagesPerRequest, usableContextTokens);
		if (num != 0)
		{
			Logger.Info($"[Agent] dropped {num} superseded screenshot image(s) over the {imagesPerRequest} this model carries. Each one held re-bills {EstimatedTokensPerImageBlock} vision tokens as a cache read; rewriting a capture the wire already sent re-bills every token after it as a cache write, so the drop only pays once the model's own image budget is full.");
		}
	}

	/// <summary>
	/// Replaces image parts in place with a text note and returns how many were replaced. Nothing
	/// changes while the total image count stays within imagesPerRequest, because rewriting
	/// already-sent parts re-bills everything after them.
	/// </summary>
	public static int StripSupersededScreenshotImages(IEnumerable<ModelMessage>? messages, int imagesPerRequest, int usableContextTokens)
	{
		List<List<(List<ModelPart>, int)>> list = CapturesInOrder(messages, out var images);
		// The total also counts images that sit directly in message parts. Those push the total
		// over the threshold but are never replaced, since only tool-result images form captures.
		if (list.Count == 0 || images <= Math.Max(imagesPerRequest, 0))
		{
			return 0;
		}
		int num = ImagesKeptPerRequest(imagesPerRequest, usableContextTokens);
		int num2 = list.Count - 1;
		int num3 = 0;
		int num4 = 0;
		// Walks captures from newest to oldest, spending the keep budget as it goes.
		for (int num5 = num2; num5 >= 0; num5--)
		{
			List<(List<ModelPart>, int)> list2 = list[num5];
			int num6 = ImagesIn(list2);
			int num7 = num - num3;
			// The newest capture may be partly kept, up to the remaining budget. Each older
			// capture is kept whole only if it fits completely, otherwise all of its images are
			// dropped.
			int num8 = ((num5 != num2) ? ((num6 <= num7) ? num6 : 0) : Math.Min(num6, num7));
			int num9 = 0;
			// Within a capture the later images are kept first.
			for (int num10 = list2.Count - 1; num10 >= 0; num10--)
			{
				(List<ModelPart> item, int item2) = list2[num10];
				if (item[item2].File?.Kind == FileKind.Image)
				{
					if (num9 < num8)
					{
						num9++;
						continue;
					}
					item[item2] = new ModelPart
					{
						Text = "[screenshot image omitted — a later capture in this conversation supersedes this view, and the model it showed has changed since. The JSON metadata above still describes what was measured at this point; call capture_model_screenshot if you need to see the model as it stands now.]"
					};
					num4++;
				}
			}
			num3 += num9;
		}
		return num4;
	}

	private static int ImagesIn(List<(List<ModelPart> Parts, int Index)> capture)
	{
		int num = 0;
		foreach (var item in capture)
		{
			List<ModelPart> item2 = item.Parts;
			int item3 = item.Index;
			if (item2[item3].File?.Kind == FileKind.Image)
			{
				num++;
			}
		}
		return num;
	}

	public static int CountImageBlocks(IEnumerable<ModelMessage>? messages)
	{
		CapturesInOrder(messages, out var images);
		return images;
	}

	/// <summary>
	/// Each capture is the group of image positions inside one tool result, in message order. Null
	/// messages, parts and results are skipped.
	/// </summary>
	private static List<List<(List<ModelPart> Parts, int Index)>> CapturesInOrder(IEnumerable<ModelMessage>? messages, out int images)
	{
		List<List<(List<ModelPart>, int)>> list = new List<List<(List<ModelPart>, int)>>();
		images = 0;
		if (messages == null)
		{
			return list;
		}
		foreach (ModelMessage item in messages.Where((ModelMessage m) => m != null))
		{
			List<ModelPart> parts = item.Parts;
			if (parts == null)
			{
				continue;
			}
			foreach (ModelPart item2 in parts)
			{
				if (item2?.File?.Kind == FileKind.Image)
				{
					images++;
				}
				List<ModelPart> list2 = item2?.ToolResult?.Parts;
				if (list2 == null)
				{
					continue;
				}
				List<(List<ModelPart>, int)> list3 = null;
				for (int i = 0; i < list2.Count; i++)
				{
					if (list2[i].File?.Kind == FileKind.Image)
					{
						(list3 ?? (list3 = new List<(List<ModelPart>, int)>())).Add((list2, i));
						images++;
					}
				}
				if (list3 != null)
				{
					list.Add(list3);
				}
			}
		}
		return list;
	}
}
