/*
 * Keeps an observable list of visited links, each with a visit count, and persists it as XML in
 * the application's isolated storage. Add appends new links at the end and Insert puts them at the
 * front. When a link is already present, either one increments its count and re-sorts the whole
 * list by count, highest first. LoadFromFile converts the stored LiteBookmarkItem records into
 * BookmarkItem objects and SaveToFile converts them back. MaxCount caps the list length unless it
 * is zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace LANDAVEL {
	public class Bookmarks {
		/// <summary>
		/// Exposes the same collection instance, so UI bindings see later changes through its
		/// CollectionChanged events.
		/// </summary>
		public ObservableCollection<BookmarkItem> ListItems {
			get {
				return Items;
			}
		} 
        private ObservableCollection<BookmarkItem> Items = new ObservableCollection<BookmarkItem>();	
		public int MaxCount { get; set; }

		/// <summary>
		/// Класс посещенных страниц
		/// </summary>
		public Bookmarks() { }

		/// <summary>
		/// Конструктор к локальному файлу
		/// </summary>
		public Bookmarks(String FileName, int max) {
			MaxCount = max;
			LoadFromFile(FileName,true);
		}


		/// <summary>
		/// Конструктор к локальному файлу
		/// </summary>
		public Bookmarks(String FileName, int max, bool sort) {
			MaxCount = max;
			LoadFromFile(FileName,sort);
		}

		/// <summary>
		/// Copies the items, sorts the copy, then clears and refills the observable collection,
		/// which raises Clear and Add notifications rather than moves. List.Sort is not stable, so
		/// entries with equal counts may change order.
		/// </summary>
		private void Sort()
		{
			List<BookmarkItem> lst = new List<BookmarkItem>();

			foreach (BookmarkItem item in Items)
			{
				lst.Add(item);
			}

			lst.Sort(delegate(BookmarkItem item1, BookmarkItem item2)
			{
				// Negating CompareTo gives descending order: counts 3 and 1 compare as 1, negated
				// to -1, so the item with 3 comes first.
				return -1 * item1.count.CompareTo(item2.count);
			});

			Items.Clear();

			foreach (BookmarkItem _item in lst)
			{
				Items.Add(_item);
			}

			lst.Clear();
		}

		/// <summary>
		/// Добавление новой записи
		/// </summary>
		public bool Add(String href, String anchor) {
			bool isAdd = false;

			int index = ContainLink(href);
			if (index == -1)
			{
                Items.Add(new BookmarkItem(href, anchor,0));
				isAdd = true;
				// A MaxCount of zero means no cap; past the cap the last entry is dropped, which
				// for Add is the one just appended, so a full list refuses new links and Add
				// returns false.
				if ((MaxCount != 0) && (Items.Count > MaxCount)) {
                    Items.RemoveAt(Items.Count - 1);
                    isAdd = false;
                }
			}
			else
			{
				Items[index].count++;
				Sort();
			}

			return isAdd;
        }

		/// <summary>
		/// Linear scan returning the first index whose link matches ignoring case, or -1 when there
		/// is none.
		/// </summary>
		private int ContainLink(String href)
		{
			for (int i = 0; i < Items.Count; i++)
			{
				if (Items[i].Link.Equals(href, StringComparison.OrdinalIgnoreCase))
				{
					return i;
				}
			}
			return -1;
		}

		public bool Insert(String href, String anchor)
		{
			bool isAdd = false;
			int index = ContainLink(href);
			if (index == -1)
			{
				// New links start with a count of zero at the front.
				Items.Insert(0, new BookmarkItem(href, anchor, 0));
				isAdd = true;
				if ((MaxCount != 0) && (Items.Count > MaxCount))
				{
					// Past the cap the tail entry is dropped instead of the new one, so Insert
					// still returns true for a full list.
					Items.RemoveAt(Items.Count - 1);
				}
			}
			else
			{
				Items[index].count++;
				Sort();
			}
			return isAdd;
		}

		/// <summary>
		/// Удаление записи
		/// </summary>
		public void Remove(BookmarkItem item) {
            if (Items.IndexOf(item) != -1) {
                Items.Remove(item);
            }
        }

		/// <summary>
		/// Обновление записи
		/// </summary>
		public void Update(BookmarkItem item, String href, String anchor) {
            // Edits the entry in place without re-sorting or checking whether the new link
            // duplicates another entry.
            int i = Items.IndexOf(item);
            if (i != -1) {
                Items[i].Link = href;
                Items[i].Title = anchor;
            }
        }

		/// <summary>
		/// Очистка
		/// </summary>
		public void Clear()
		{
			Items.Clear();
		}

		/// <summary>
		/// Загрузка истории
		/// </summary>
		public void LoadFromFile(String FileName, bool sort) {
			bool isErrorFile = false;
			// Clearing first means a missing or unreadable file leaves an empty list.
			Items.Clear();
			using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
			if (store.FileExists(FileName)) {
                using (IsolatedStorageFileStream stream = store.OpenFile(FileName, System.IO.FileMode.Open)) {
					try
					{
						XmlSerializer Serializer = new XmlSerializer(typeof (List<LiteBookmarkItem>));
						List<LiteBookmarkItem> list = (List<LiteBookmarkItem>) Serializer.Deserialize(stream);
						if (list.Count > 0)
						{
							if (sort)
							{
								// Sorting by count, highest first, before copying matches the
								// order Sort keeps after a repeat visit.
								list.Sort(delegate(LiteBookmarkItem item1, LiteBookmarkItem item2)
								{
									return -1*item1.count.CompareTo(item2.count);
								});
							}

							for (int i = 0; i < list.Count; i++)
							{
								Items.Add(new BookmarkItem(list[i].Link, list[i].Title, list[i].count));                                
                            }
                        }
					}
					catch
					{
						isErrorFile = true;
					}
                }
                // Any failure while reading or converting marks the file as corrupt; it is deleted
                // only after the stream's using block has closed it.
                if (isErrorFile) {
                    store.DeleteFile(FileName);
                }
            }
        }		

		/// <summary>
		/// Сохранение истории
		/// </summary>
        public void SaveToFile(String FileName) {
			using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication()) {
                if (store.FileExists(FileName)) {
                    // The old file is removed up front, so an empty list, or a save that throws
                    // and is swallowed below, leaves no file at all.
                    store.DeleteFile(FileName);
                }
                if (Items.Count > 0) {
					try
					{
						List<LiteBookmarkItem> list = new List<LiteBookmarkItem>();

						foreach (BookmarkItem item in Items)
						{
							list.Add(new LiteBookmarkItem(item.Link, item.Title, item.count));
						}

						using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(FileName, System.IO.FileMode.Create, System.IO.FileAccess.Write, store))
						{
							XmlSerializer Serializer = new XmlSerializer(typeof (List<LiteBookmarkItem>));
							Serializer.Serialize(stream, list);
						}
					}
					catch
					{
					}
                }
            }
        }
    }
}
