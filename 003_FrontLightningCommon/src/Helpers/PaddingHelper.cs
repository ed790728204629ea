#nullable enable

namespace FrontLightning.Common.Helpers;

/// <summary>
/// Gives 12 on the right of a block, or 0 when the part stands in the last row past the free
/// columns. Example: columnsCount 4, columnProperty 3, numberOfParts 3, currentPart 2 gives diff 1,
/// row count 2, padding 0.
/// </summary>
public static class PaddingHelper
{
	/// <summary>
	/// Правый padding
	/// </summary>
	/// <param name="columnProperty">нужное свойство.columns из настроек</param>
	/// <param name="columnsCount">колво колонок</param>
	/// <param name="numberOfParts">колво частей</param>
	/// <param name="currentPart">номер части, начинается с 1, а не с 0</param>
	/// <param name="isFirtsBlockOnLastRow">первый ли блок в последней строке</param>
	public static int GetPaddingRight(int columnProperty, int columnsCount, int numberOfParts, int currentPart, bool isFirtsBlockOnLastRow)
	{
		var paddingValue = 12; 

         // если свойство меньше количества колонок
		  var diffColumns = columnsCount - columnProperty;
          // проверка для разделения последней строки, берется вся строка от первого блока строки и до конца
	      var diffBlocksCurrentRow = currentPart;
	      // проверка а последней строки
	      if (numberOfParts != 1)
	      {	
	          // Counts this part and all parts after it; with one part the value stays
	          // currentPart.
	          diffBlocksCurrentRow = numberOfParts - currentPart + 1;	
	      }
	
	      // нужно обнулить padding
	      if (numberOfParts > 1 && diffBlocksCurrentRow > diffColumns)
	      {
	          // Zero is only given for split orders, never when numberOfParts is 1.
	          paddingValue = 0;
	      }
	
		return paddingValue;
	}

}
