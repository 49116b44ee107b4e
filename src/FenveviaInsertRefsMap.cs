/*
 * Tracks which insert references a job uses. Each distinct reference gets a feeder number and a
 * count of how many times it is used. The first add stores the reference with its sheets per
 * document, later adds only raise its count, and removals lower the count until the entry is
 * dropped. The number of distinct references is capped at m_MaxInsertRefs, which the
 * MaxInsertFeeders setting overrides when it is not empty. GetTotalSheets sums sheets times count
 * over all entries.
 */
using System.Collections.Generic;
using System.Linq;

namespace Raldator.LibUtils
{
	public class FenveviaInsertRefsMap
	{
		public class InsertRef
		{
			public int feeder;
			public int sheets;
			public int count;

			public InsertRef(int _fe, int _sh, int _ct = 1)
			{
				/// count of sheets per document
				/// number of instances of document
				/// 
				feeder = _fe;
				sheets = _sh;
				count = _ct;
			}
		}

		protected Dictionary<string, InsertRef> m_Inserts = new Dictionary<string, InsertRef>();
		/// <summary>
		/// Default cap on distinct references, kept when the MaxInsertFeeders setting is empty.
		/// </summary>
		public int m_MaxInsertRefs = 6;

		public FenveviaInsertRefsMap()
		{
			string sInsertFeeders = new FenveviaConfigSettings()["MaxInsertFeeders"];
			if (sInsertFeeders.NotEmpty())
			{
				m_MaxInsertRefs = sInsertFeeders.jsParseInt();
			}
		}

		public bool IsFull
		{
			get { return m_Inserts.Count >= m_MaxInsertRefs; }
		}

		public bool IsEmpty
		{
			get { return m_Inserts.Count == 0; }
		}

		public Dictionary<string, InsertRef> Map
		{
			get { return m_Inserts; }
		}

		/// <summary>
		/// returns the feeder number assigned to this instance, or -1
		/// if not accepted due to the map being full.
		/// </summary>
		/// 
		public int AddInsertRef(string _sInsertRef, int _sheets)
		{
			// Stays -1 when the reference is new and the map is already full.
			int feeder = -1;

			if (m_Inserts.ContainsKey(_sInsertRef))
			{
				feeder = m_Inserts[_sInsertRef].feeder;
				m_Inserts[_sInsertRef].count++;
			}
			else if(!IsFull)
			{
				// Picks the lowest feeder number not yet taken, starting at 1. With feeders 1 and
				// 3 in use this gives 2, so numbers freed by removal are reused.
				feeder = 1;
				while (m_Inserts.Values.Any(i => i.feeder == feeder)) feeder++;
				m_Inserts.Add(_sInsertRef, new InsertRef(feeder, _sheets));
			}
			return feeder;
		}

		public void AddInsertRef(string _sInsertRef, int _feeder, int _sheets)
		{
			// An existing reference keeps its stored feeder and sheets; the passed feeder is not
			// used for it.
			if (m_Inserts.ContainsKey(_sInsertRef))
			{
				m_Inserts[_sInsertRef].count++;
				return;
			}

			if (!IsFull)
			{
				m_Inserts.Add(_sInsertRef, new InsertRef(_feeder, _sheets));
			}
		}

		public void RemoveInsertRef(string _sInsertRef)
		{
			if (m_Inserts.ContainsKey(_sInsertRef))
			{
				if (m_Inserts[_sInsertRef].count > 0)
					m_Inserts[_sInsertRef].count--;
				// Removing the last use drops the entry, which frees its feeder number and a slot
				// under the cap.
				if (m_Inserts[_sInsertRef].count == 0)
					m_Inserts.Remove(_sInsertRef);
			}
		}


		public int GetFeeder(string _sInsertRef, out int _sheets)
		{
			int feeder = -1;
			_sheets = 0;
			if (m_Inserts.ContainsKey(_sInsertRef))
			{
				feeder = m_Inserts[_sInsertRef].feeder;
				_sheets = m_Inserts[_sInsertRef].sheets;
			}
			return feeder;
		}
			
		public int GetFeeder(string _sInsertRef)
		{
			int sh = 0;
			return GetFeeder(_sInsertRef, out sh);
		}


		public int GetTotalSheets()
		{
			int total = 0;
			foreach (var insert in Map)
			{
				// A 2-sheet insert used 3 times adds 6.
				total += insert.Value.sheets * insert.Value.count;
			}
			return total;
		}
	}
}
