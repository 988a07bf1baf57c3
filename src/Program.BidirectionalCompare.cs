using SprightlySoftAWS.S3;
using System;
using System.Linq;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace S3Sync
{
	partial class Program
	{
		#region Compare For Bidirectional Sync

		// When doing a merge, this function compares the local items to the remote S3 items and determines what to upload, download, delete, or rename.
		private static void CompareForBidirectionalSync
		(
			ref Dictionary<string, object> LocalUpdatesDictionary,
			ref Dictionary<string, object> RemoteUpdatesDictionary,
			ref SortedDictionary<string, object> UploadSortedDictionary,
			ref SortedDictionary<string, object> DownloadSortedDictionary,
			ref SortedDictionary<string, object> RenameForBackupLocalSortedDictionary,
			ref SortedDictionary<string, object> RenameForBackupRemoteSortedDictionary,
			ref SortedDictionary<string, object> RenameForMovesLocalSortedDictionary,
			ref SortedDictionary<string, object> RenameForMovesRemoteSortedDictionary,
			ref SortedDictionary<string, object> DeleteLocalSortedDictionary,
			ref SortedDictionary<string, object> DeleteRemoteSortedDictionary,
			ref Dictionary<string, object> IncludedLocalDictionary,
			ref Dictionary<string, object> IncludedRemoteDictionary,
			ref SortedDictionary<string, object> CacheLocalItemsSortedDictionary,
			ref SortedDictionary<string, object> CacheRemoteItemsSortedDictionary,
			ref SortedDictionary<string, string> RemoteCapsRenameFolderSortedDictionary
		)
		{
			string LocalKeyName, RemoteKeyName;
			// Final names already claimed by a detected S3 rename, so that no added file is the
			// target of two renames.
			ArrayList RenameForMoveFinalList = new ArrayList();
			CalculateHash MyCalculateHash = new CalculateHash();

			// First we check for the following situation: a folder is renamed with a different case and is still within the scope of the sync.
			// This means that the tool will find a folder/file (A) added and a folder/file (a) deleted.
			// This is because S3 doesn't support renaming and the tool will consider a renamed folder and the files in it to be a new and separate folder and files (or in the case of on S3, objects).
			// In order to detect this rename, the updates under the old folder name are moved to the new folder name so they can be
			// re-evaluated through the normal sync logic.
			if (RemoteCapsRenameFolderSortedDictionary.Count > 0)
			{
				string RemoteKeyNamePartial;
				bool foundone = false;
				// Each pass rescans from the start and stops at the first rewrite, because adding
				// or removing keys in RemoteUpdatesDictionary while enumerating it throws
				// InvalidOperationException. The loop ends after a full pass changes nothing.
				while (true)
				{
					foundone = false;
					// Remove the joined files from the S3 updates list.
					foreach (KeyValuePair<string, object> RemoteUpdate in RemoteUpdatesDictionary)
					{
						foreach (KeyValuePair<string, string> RemoteCapsRenameFolder in RemoteCapsRenameFolderSortedDictionary)
						{
							// The match is case-sensitive, so only keys still under the old-case
							// prefix are rewritten. A moved key starts with the new case and never
							// matches again, which is what lets the outer loop end. Pairs whose
							// old and new names are equal are dropped in
							// GetCapsRenameFoldersCheckForConflicts.
							if (RemoteUpdate.Key.StartsWith(RemoteCapsRenameFolder.Key))
							{
								// We found a match
								RemoteKeyName = RemoteCapsRenameFolder.Value + RemoteUpdate.Key.Substring(RemoteCapsRenameFolder.Value.Length);
								// Example: the pair "photos/" -> "Photos/" turns "photos/a.jpg"
								// into "Photos/" + "a.jpg" = "Photos/a.jpg". Cutting at the new
								// name's length works because the pair differs only in case. If
								// the new name already has its own update, the two entries are
								// reconciled instead of moved.
								if (RemoteUpdatesDictionary.ContainsKey(RemoteKeyName))
								{
									// This is a folder being renamed and the delete of the old folder name will be removed.
									if (RemoteUpdate.Key.EndsWith(S3FolderDelimiter))
									{
										// Both folder marker entries go, so the folder itself is
										// neither deleted nor created. Its contents are handled by
										// their own entries.
										RemoteUpdatesDictionary.Remove(RemoteUpdate.Key);
										RemoteUpdatesDictionary.Remove(RemoteKeyName);
									}
									else
									{
										// Need to check that the file hasn't been added and deleted.
										Dictionary<string, object> x = (Dictionary<string, object>)RemoteUpdatesDictionary[RemoteKeyName];
										Dictionary<string, object> y = (Dictionary<string, object>)RemoteUpdatesDictionary[RemoteUpdate.Key];

										bool hasSame = false;
										// Both remote entries must carry an ETag here. The indexer
										// throws KeyNotFoundException if either lacks one, unlike
										// the local pass below, which checks first.
										if (x["ETag"].ToString() == y["ETag"].ToString())
										{
											hasSame = true;
										}

										if (hasSame)
										{
											// Same file, the normal delete/add/delete folder case.  This tool doesn't need to do anything since this file won't actually
											// need to be downloaded.
											RemoteUpdatesDictionary.Remove(RemoteUpdate.Key);
											RemoteUpdatesDictionary.Remove(RemoteKeyName);
										}
										else
										{
											// Else different file, treat it as an update.
											x.Remove("UpdateAction");
											x.Add("UpdateAction", "changed");
											// Only the old-name entry is dropped. The new-name
											// entry stays, now marked "changed".
											RemoteUpdatesDictionary.Remove(RemoteUpdate.Key);
										}
									}
								}
								else
								{
									// Move the update to the new key name.
									RemoteUpdatesDictionary.Remove(RemoteUpdate.Key);
									RemoteUpdatesDictionary.Add(RemoteKeyName, RemoteUpdate.Value);
								}

								foundone = true;
								// Leave both foreach loops as soon as the dictionary has changed,
								// since their enumerators are no longer valid.
								break;
							}
						}

						if (foundone)
							break;
					}

					if (foundone == false)
						break;
				}

				string LocalKeyNamePartial;
				while (true)
				{
					foundone = false;
					// Remove the joined files from the local updates list.
					foreach (KeyValuePair<string, object> LocalUpdate in LocalUpdatesDictionary)
					{
						foreach (KeyValuePair<string, string> RemoteCapsRenameFolder in RemoteCapsRenameFolderSortedDictionary)
						{
							// Folder pairs are stored in S3 form, so each prefix is converted to a
							// local path before it is matched against local keys.
							LocalKeyNamePartial = ConvertKeyNameToLocalPath(RemoteCapsRenameFolder.Key);
							if (LocalUpdate.Key.StartsWith(LocalKeyNamePartial))
							{
								// We found a match
								RemoteKeyNamePartial = ConvertLocalPathToKeyName(LocalUpdate.Key);
								// The substring arithmetic is done on the S3 form of the path, and
								// the result is converted back below. From here on RemoteKeyName
								// holds a local path.
								RemoteKeyName = RemoteCapsRenameFolder.Value + RemoteKeyNamePartial.Substring(RemoteCapsRenameFolder.Value.Length);

								RemoteKeyName = ConvertKeyNameToLocalPath(RemoteKeyName);
								if (LocalUpdatesDictionary.ContainsKey(RemoteKeyName))
								{
									// This is a folder being renamed and the delete of the old folder name will be removed.
									if (LocalUpdate.Key.EndsWith(LocalFolderDelimiter))
									{
										LocalUpdatesDictionary.Remove(LocalUpdate.Key);
										LocalUpdatesDictionary.Remove(RemoteKeyName);
									}
									else
									{
										// Need to check that the file hasn't been added and deleted.
										Dictionary<string, object> x = (Dictionary<string, object>)LocalUpdatesDictionary[RemoteKeyName];
										Dictionary<string, object> y = (Dictionary<string, object>)LocalUpdatesDictionary[LocalUpdate.Key];

										bool hasSame = false;
										// Local entries may lack an ETag, because newly added
										// files get one only in the rename pass below. A missing
										// ETag counts as different, and the entry becomes
										// "changed".
										if (x.ContainsKey("ETag") && y.ContainsKey("ETag") && x["ETag"].ToString() == y["ETag"].ToString())
										{
											hasSame = true;
										}

										if (hasSame)
										{
											// Same file, the normal delete/add/delete folder case.  This tool doesn't need to do anything since this file won't actually
											// need to be downloaded.
											LocalUpdatesDictionary.Remove(LocalUpdate.Key);
											LocalUpdatesDictionary.Remove(RemoteKeyName);
										}
										else
										{
											// Else different file, treat it as an update.
											x.Remove("UpdateAction");
											x.Add("UpdateAction", "changed");
											LocalUpdatesDictionary.Remove(LocalUpdate.Key);
										}
									}
								}
								else
								{
									// Move the update to the new key name.
									LocalUpdatesDictionary.Remove(LocalUpdate.Key);
									LocalUpdatesDictionary.Add(RemoteKeyName, LocalUpdate.Value);
								}

								foundone = true;
								break;
							}
						}

						if (foundone)
							break;
					}

					if (foundone == false)
						break;
				}
			}

			// Next we check for the following situation: when using S3, when someone renames a file and the new name is added to S3 then the old name is then deleted from S3.
			// In this case, we can only detect the add/delete instead of a rename by comparing the data between S3 and the local filesystem.  We can then convert the 
			// S3 add/delete into a rename on the local file system instead of a delete and an upload.
			foreach (KeyValuePair<string, object> Local in LocalUpdatesDictionary)
			{
				if (!Local.Key.EndsWith(LocalFolderDelimiter))
				{
					Dictionary<string, object> l = (Dictionary<string, object>)Local.Value;
					// Every update entry is expected to carry an UpdateAction. The indexer throws
					// if it is missing.
					if (l["UpdateAction"].ToString() == "added")
					{
						foreach (KeyValuePair<string, object> RenameFrom in LocalUpdatesDictionary)
						{
							if (Local.Key != RenameFrom.Key)
							{
								if (!RenameFrom.Key.EndsWith(LocalFolderDelimiter))
								{
									Dictionary<string, object> r = (Dictionary<string, object>)RenameFrom.Value;
									if (r["UpdateAction"].ToString() == "deleted")
									{
										// File exists locally and on S3.  Check it the files are the same.
										if (!l.ContainsKey("ETag"))
										{
											// It was just added, so calc the ETag.
											string ETag = MyCalculateHash.CalculateETagFromFile(Local.Key);
											// The computed ETag is stored on the entry, so the
											// file is hashed at most once however many deleted
											// candidates it is compared with. Changing this inner
											// dictionary does not disturb the enumeration of
											// LocalUpdatesDictionary.
											l.Add("ETag", ETag);
										}

										if (r.ContainsKey("ETag"))
										{
											// A rename is assumed only when size, ETag and
											// modified time all match. Modified is compared as
											// text, so both sides must format it the same way.
											if (
												(Convert.ToInt64(l["Size"]) == Convert.ToInt64(r["Size"]))
												&& (Convert.ToString(l["ETag"]) == Convert.ToString(r["ETag"]))
												&& (Convert.ToString(l["Modified"]) == Convert.ToString(r["Modified"]))
												)
											{
												// These files are the same.  Found a rename on S3.  Convert this to a local rename.
												// The local rename will then get applied to S3.
												string LocalKeyNameSame = ConvertLocalPathToKeyName(Local.Key);
												string S3KeyNameSame = ConvertLocalPathToKeyName(RenameFrom.Key);
												// Accept only when the old name is still on S3, the
												// new name is not, neither name has a pending S3
												// update, the old name is not yet scheduled and the
												// new name is not yet claimed. This stops one file
												// from feeding two renames and keeps the Add calls
												// below from throwing on duplicate keys.
												if (IncludedRemoteDictionary.ContainsKey(S3KeyNameSame))
												{
													if (!IncludedRemoteDictionary.ContainsKey(LocalKeyNameSame))
													{
														if (!RemoteUpdatesDictionary.ContainsKey(S3KeyNameSame))
														{
															if (!RemoteUpdatesDictionary.ContainsKey(LocalKeyNameSame))
															{
																if (!RenameForMovesRemoteSortedDictionary.ContainsKey(S3KeyNameSame))
																{
																	if (!RenameForMoveFinalList.Contains(LocalKeyNameSame))
																	{
																		// This will get changed into a rename on the local file system.
																		Dictionary<string, object> z = (Dictionary<string, object>)IncludedRemoteDictionary[S3KeyNameSame];
																		// z is the entry held in IncludedRemoteDictionary,
																		// so MovedFinal is set on that shared object as
																		// well.
																		z.Add("MovedFinal", LocalKeyNameSame);
																		RenameForMovesRemoteSortedDictionary.Add(S3KeyNameSame, z);
																		RenameForMoveFinalList.Add(LocalKeyNameSame);
																	}
																}
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}

			// This section will remove rename from and to keynames.
			foreach (KeyValuePair<string, object> Rename in RenameForMovesRemoteSortedDictionary)
			{
				Dictionary<string, object> r = (Dictionary<string, object>)Rename.Value;

				string LocalKeyNameRemove = ConvertKeyNameToLocalPath(Rename.Key);
				string MovedFinalLocalKeyName = ConvertKeyNameToLocalPath(r["MovedFinal"].ToString());

				// Both names are dropped only after the scan above has finished, because removing
				// them inside that foreach would invalidate its enumerator. Remove on an absent
				// key does nothing.
				LocalUpdatesDictionary.Remove(LocalKeyNameRemove);
				LocalUpdatesDictionary.Remove(MovedFinalLocalKeyName);
			}

			// Next we check for the following situation: a local file has a different case (in the same folder).
			// This means that the tool will find a file (A) added in the local file list and a file (a) deleted in the local file list.
			// We need to repeat that until we're done checking.
			while (true)
			{
				bool foundone = false;
				foreach (KeyValuePair<string, object> Local in LocalUpdatesDictionary)
				{
					if (!Local.Key.EndsWith(LocalFolderDelimiter))
					{
						// This is an object (a file).
						Dictionary<string, object> l = (Dictionary<string, object>)Local.Value;
						if (l["UpdateAction"].ToString() == "added")
						{
							// This is a new (or a rename with the same character case in the filename).  Try to find out which it is.
							foreach (KeyValuePair<string, object> RenameFrom in LocalUpdatesDictionary)
							{
								if (Local.Key != RenameFrom.Key)
								{
									if (!RenameFrom.Key.EndsWith(LocalFolderDelimiter))
									{
										// This is an object (a file).
										Dictionary<string, object> r = (Dictionary<string, object>)RenameFrom.Value;
										if (r["UpdateAction"].ToString() == "deleted")
										{
											// Check if the names only differ by case.
											if (Local.Key.ToLower() == RenameFrom.Key.ToLower())
											{
												// These files are the different case.  Replicate this to S3.
												l["UpdateAction"] = "caserename";
												l.Add("MovedOriginal", RenameFrom.Key);
												// Removing from the dictionary being enumerated is
												// why both loops break and the while loop restarts.
												LocalUpdatesDictionary.Remove(RenameFrom.Key);
												foundone = true;
												break;
											}
										}
									}
								}
							}
						}
					}

					if (foundone)
						break;
				}

				if (foundone == false)
					break;
			}

			// Next we check for the following situation: an S3 file has a different case (in the same folder).
			// This means that the tool will find a file (a) added in the S3 file list and a file (A) deleted in the S3 file list.
			// We need to repeat that until we're done checking.
			while (true)
			{
				bool foundone = false;
				foreach (KeyValuePair<string, object> Remote in RemoteUpdatesDictionary)
				{
					if (!Remote.Key.EndsWith(S3FolderDelimiter))
					{
						// This is an object (a file).
						Dictionary<string, object> r = (Dictionary<string, object>)Remote.Value;
						if (r["UpdateAction"].ToString() == "added")
						{
							// This is a new (or a rename with the same character case in the filename).  Try to find out which it is.
							foreach (KeyValuePair<string, object> RenameFrom in RemoteUpdatesDictionary)
							{
								if (Remote.Key != RenameFrom.Key)
								{
									if (!RenameFrom.Key.EndsWith(S3FolderDelimiter))
									{
										// This is an object (a file).
										Dictionary<string, object> l = (Dictionary<string, object>)RenameFrom.Value;
										if (l["UpdateAction"].ToString() == "deleted")
										{
											// Check if the names only differ by case.
											if (Remote.Key.ToLower() == RenameFrom.Key.ToLower())
											{
												// These files are the different case.  Replicate this to local.
												r["UpdateAction"] = "caserename";
												r.Add("MovedOriginal", RenameFrom.Key);
												RemoteUpdatesDictionary.Remove(RenameFrom.Key);
												foundone = true;
												break;
											}
										}
									}
								}
							}
						}
					}

					if (foundone)
						break;
				}

				if (foundone == false)
					break;
			}

			// Main loop for compare only with local files.
			foreach (KeyValuePair<string, object> Local in LocalUpdatesDictionary)
			{
				string LocalPath = Local.Key;
				Dictionary<string, object> l = (Dictionary<string, object>)Local.Value;
				RemoteKeyName = ConvertLocalPathToKeyName(LocalPath);

				// First, let's find out if there's an equivalent file on S3 with a different case (duplicate) or not.
				foreach (KeyValuePair<string, object> Remote in RemoteUpdatesDictionary)
				{
					// The first case-insensitive match wins. Without one, RemoteKeyName stays the
					// plain converted path and the ContainsKey test below fails.
					if (Local.Key.ToLower() == ConvertKeyNameToLocalPath(Remote.Key).ToLower())
					{
						// Found it, there's a remote equivalent.  Update the remote file keyname.
						RemoteKeyName = Remote.Key;
						break;
					}
				}

				if (RemoteUpdatesDictionary.ContainsKey(RemoteKeyName))
				{
					// Got a match.
					Dictionary<string, object> r = (Dictionary<string, object>)RemoteUpdatesDictionary[RemoteKeyName];
					if (l["UpdateAction"].ToString() == "deleted")
					{
						if (r["UpdateAction"].ToString() == "deleted")
						{
							// Both sides deleted the file.  Ignore it.
						}
						else if (NoTimestampConflictWinner == "local")
						{
							r.Add("DiffReason", "Local UpdateAction=" + l["UpdateAction"].ToString() + ", Remote UpdateAction=" + r["UpdateAction"].ToString() + ", NoTimestampConflictWinner=" + NoTimestampConflictWinner);
							DeleteRemoteSortedDictionary.Add(RemoteKeyName, r);
						}
						else if (NoTimestampConflictWinner == "s3")
						{
							r.Add("DiffReason", "Local UpdateAction=" + l["UpdateAction"].ToString() + ", Remote UpdateAction=" + r["UpdateAction"].ToString() + ", NoTimestampConflictWinner=" + NoTimestampConflictWinner);
							DownloadSortedDictionary.Add(RemoteKeyName, r);
						}
						else
						{
							// With no recognised winner the conflict is logged and ExitCode is
							// set, but the loop goes on, so every conflict gets reported.
							String tempError = "***Error, a conflict exists. Use the NoTimestampConflictWinner parameter to determine how to resolve the conflict.  LocalFile=" + LocalPath + "  RemoteFile=" + RemoteKeyName;
							WriteToLog(tempError, 1);
							WriteToLog("Canceling sync.", 1);
							ExitCode = -1;
						}
					}
					else if (r["UpdateAction"].ToString() == "deleted")
					{
						if (l["UpdateAction"].ToString() == "deleted")
						{
							// Both sides deleted the file.  Ignore it.
						}
						else if (NoTimestampConflictWinner == "local")
						{
							l.Add("DiffReason", "Local UpdateAction=" + l["UpdateAction"].ToString() + ", Remote UpdateAction=" + r["UpdateAction"].ToString() + ", NoTimestampConflictWinner=" + NoTimestampConflictWinner);
							UploadSortedDictionary.Add(Local.Key, l);
						}
						else if (NoTimestampConflictWinner == "s3")
						{
							l.Add("DiffReason", "Local UpdateAction=" + l["UpdateAction"].ToString() + ", Remote UpdateAction=" + r["UpdateAction"].ToString() + ", NoTimestampConflictWinner=" + NoTimestampConflictWinner);
							DeleteLocalSortedDictionary.Add(Local.Key, l);
						}
						else
						{
							String tempError = "***Error, a conflict exists. Use the NoTimestampConflictWinner parameter to determine how to resolve the conflict.  LocalFile=" + LocalPath + "  RemoteFile=" + RemoteKeyName;
							WriteToLog(tempError, 1);
							WriteToLog("Canceling sync.", 1);
							ExitCode = -1;
						}
					}
					else
					{
						// When both sides report a non-delete action, only files are compared.
						// Folder entries produce no action.
						if (!LocalPath.EndsWith(LocalFolderDelimiter))
							CompareFiles(LocalPath, l, RemoteKeyName, r, ref UploadSortedDictionary, ref DownloadSortedDictionary, ref RenameForBackupLocalSortedDictionary, ref RenameForBackupRemoteSortedDictionary, ref DeleteLocalSortedDictionary, ref DeleteRemoteSortedDictionary);
					}
				}
				else
				{
					if (l["UpdateAction"].ToString() == "changed")
					{
						l.Add("DiffReason", "Local UpdateAction=" + l["UpdateAction"].ToString());
						UploadSortedDictionary.Add(Local.Key, l);
					}
					else if (l["UpdateAction"].ToString() == "added")
					{
						l.Add("DiffReason", "Local UpdateAction=" + l["UpdateAction"].ToString());
						UploadSortedDictionary.Add(Local.Key, l);
					}
					else if (l["UpdateAction"].ToString() == "deleted")
					{
						// A local delete is passed on only if the object is currently included on
						// S3. Otherwise there is nothing to remove.
						if (IncludedRemoteDictionary.ContainsKey(RemoteKeyName))
						{
							Dictionary<string, object> r = (Dictionary<string, object>)IncludedRemoteDictionary[RemoteKeyName];
							r.Add("DiffReason", "Local UpdateAction=" + l["UpdateAction"].ToString());
							DeleteRemoteSortedDictionary.Add(RemoteKeyName, r);
						}
					}
					else if (l["UpdateAction"].ToString() == "caserename")
					{
						String OriginalRemoteKeyName = ConvertLocalPathToKeyName((string)l["MovedOriginal"]);
						// The indexer throws KeyNotFoundException if the old-case name is not in
						// IncludedRemoteDictionary. Example: a MovedOriginal of "report.txt"
						// schedules the S3 object "report.txt" to move to the converted new name.
						Dictionary<string, object> r = (Dictionary<string, object>)IncludedRemoteDictionary[OriginalRemoteKeyName];
						r.Add("MovedFinal", RemoteKeyName);
						RenameForMovesRemoteSortedDictionary.Add(OriginalRemoteKeyName, r);
					}
					else
					{
						// An unknown action aborts the whole comparison with an exception, while
						// the conflicts above only set ExitCode. "movedoriginal" is handled only
						// for remote entries.
						throw new Exception("Invalid UpdateAction.  UpdateAction=" + l["UpdateAction"].ToString());
					}
				}
			}

			// This is a case-insensitive copy, so a remote delete finds the local file whatever
			// its case. The constructor throws ArgumentException if two included local paths
			// differ only by case.
			Dictionary<string, object> CaseDictionary = new Dictionary<string, object>(IncludedLocalDictionary, StringComparer.OrdinalIgnoreCase);

			foreach (KeyValuePair<string, object> Remote in RemoteUpdatesDictionary)
			{
				RemoteKeyName = Remote.Key;
				Dictionary<string, object> r = (Dictionary<string, object>)Remote.Value;
				LocalKeyName = ConvertKeyNameToLocalPath(RemoteKeyName);

				// First, let's find out if there's an equivalent file on local file system with a different case (duplicate) or not.
				foreach (KeyValuePair<string, object> Local in LocalUpdatesDictionary)
				{
					if (Remote.Key.ToLower() == ConvertLocalPathToKeyName(Local.Key).ToLower())
					{
						// Found it, there's a local equivalent.  Update the local file keyname.
						LocalKeyName = Local.Key;
						break;
					}
				}

				// Both loops pair entries by the same case-insensitive test, so a remote entry
				// with a local partner was already settled in the loop above.
				if (LocalUpdatesDictionary.ContainsKey(LocalKeyName))
				{
					// We took care of this above already in the code for comparing every local keyname.
				}
				else
				{
					if (r["UpdateAction"].ToString() == "changed")
					{
						r.Add("DiffReason", "Remote UpdateAction=" + r["UpdateAction"].ToString());
						DownloadSortedDictionary.Add(Remote.Key, r);
					}
					else if (r["UpdateAction"].ToString() == "added")
					{
						r.Add("DiffReason", "Remote UpdateAction=" + r["UpdateAction"].ToString());
						DownloadSortedDictionary.Add(Remote.Key, r);
					}
					else if (r["UpdateAction"].ToString() == "deleted")
					{
						if (CaseDictionary.ContainsKey(LocalKeyName))
						{
							Dictionary<string, object> l = (Dictionary<string, object>)CaseDictionary[LocalKeyName];
							l.Add("DiffReason", "Remote UpdateAction=" + r["UpdateAction"].ToString());
							DeleteLocalSortedDictionary.Add(LocalKeyName, l);
						}
					}
					else if (r["UpdateAction"].ToString() == "movedoriginal")
					{
						Dictionary<string, object> l = (Dictionary<string, object>)IncludedLocalDictionary[LocalKeyName];
						l.Add("MovedFinal", r["MovedFinal"]);
						RenameForMovesLocalSortedDictionary.Add(LocalKeyName, l);
						// The file will arrive through the local rename, so it is not downloaded
						// as well.
						DownloadSortedDictionary.Remove((string)r["MovedFinal"]);
					}
					else if (r["UpdateAction"].ToString() == "caserename")
					{
						String OriginalLocalKeyName = ConvertKeyNameToLocalPath((string)r["MovedOriginal"]);
						Dictionary<string, object> l = (Dictionary<string, object>)IncludedLocalDictionary[OriginalLocalKeyName];
						l.Add("MovedFinal", LocalKeyName);
						RenameForMovesLocalSortedDictionary.Add(OriginalLocalKeyName, l);
					}
					else
					{
						throw new Exception("Invalid UpdateAction.  UpdateAction=" + r["UpdateAction"]);
					}
				}
			}

			foreach (KeyValuePair<string, object> kv in RenameForMovesLocalSortedDictionary)
			{
				// An item being renamed locally must not also be deleted.
				if (DeleteLocalSortedDictionary.ContainsKey(kv.Key))
				{
					DeleteLocalSortedDictionary.Remove(kv.Key);
				}
				// For a renamed folder, the new folder name is produced by the rename and needs no
				// download.
				if (kv.Key.EndsWith(LocalFolderDelimiter))
				{
					RemoteKeyName = ConvertLocalPathToKeyName((string)((Dictionary<string, object>)kv.Value)["MovedFinal"]);

					if (DownloadSortedDictionary.ContainsKey(RemoteKeyName))
					{
						DownloadSortedDictionary.Remove(RemoteKeyName);
					}
				}
			}
		}
		#endregion Compare For Bidirectional Sync

		#region GetCapsRenameFoldersCheckForConflicts

		// This function goes through all the local files and S3 objects to find all the folders that only have case differences in their names.
		// It also looks for and conflicts trying to rename the same folder in two different ways.
		private static void GetCapsRenameFoldersCheckForConflicts
		(
			ref Dictionary<string, object> RemoteUpdatesDictionary,
			ref Dictionary<string, object> LocalUpdatesDictionary,
			ref SortedDictionary<string, string> RemoteCapsRenameFolderSortedDictionary,
			ref SortedDictionary<string, string> LocalCapsRenameFolderSortedDictionary
		)
		{
			// Get all the S3 folders where the case has been changed.
			foreach (KeyValuePair<string, object> RemoteUpdate in RemoteUpdatesDictionary)
			{
				// Only folder keys, which end in the delimiter, are considered here. Files are
				// checked further down.
				if (RemoteUpdate.Key.EndsWith(S3FolderDelimiter))
				{
					Dictionary<string, object> r = (Dictionary<string, object>)RemoteUpdate.Value;
					if (r["UpdateAction"].ToString() == "added")
					{
						foreach (KeyValuePair<string, object> RenameFrom in RemoteUpdatesDictionary)
						{
							if (RemoteUpdate.Key != RenameFrom.Key)
							{
								Dictionary<string, object> l = (Dictionary<string, object>)RenameFrom.Value;
								if (l["UpdateAction"].ToString() == "deleted")
								{
									// Check if the names only differ by case.
									if (RemoteUpdate.Key.ToLower() == RenameFrom.Key.ToLower())
									{
										// These folders are the different case.
										RemoteCapsRenameFolderSortedDictionary.Add(RenameFrom.Key, RemoteUpdate.Key);
									}
								}
							}
						}
					}
				}
			}

			// Remove any duplicates or subfolders.
			if (RemoteCapsRenameFolderSortedDictionary.Count > 0)
			{
				bool foundone = false;
				// This rewrites nested pairs so that each child key reads as it will after its
				// parent rename. Example: with "a/" -> "A/" and "a/b/" -> "A/B/", the child is
				// rekeyed as "A/" + "b/" = "A/b/". Had the child been "a/b/" -> "A/b/", it becomes
				// "A/b/" -> "A/b/" and is dropped below. Every change breaks out and rescans,
				// since the dictionary cannot change under an enumerator.
				while (true)
				{
					foundone = false;
					foreach (KeyValuePair<string, string> RemoteCapsRenameFolder1 in RemoteCapsRenameFolderSortedDictionary)
					{
						foreach (KeyValuePair<string, string> RemoteCapsRenameFolder2 in RemoteCapsRenameFolderSortedDictionary)
						{
							if (RemoteCapsRenameFolder1.Key != RemoteCapsRenameFolder2.Key)
							{
								if (RemoteCapsRenameFolder2.Key.StartsWith(RemoteCapsRenameFolder1.Key))
								{
									string tempKey = RemoteCapsRenameFolder1.Value + RemoteCapsRenameFolder2.Key.Substring(RemoteCapsRenameFolder1.Value.Length);
									if (tempKey != RemoteCapsRenameFolder2.Key)
									{
										RemoteCapsRenameFolderSortedDictionary.Remove(RemoteCapsRenameFolder2.Key);
										RemoteCapsRenameFolderSortedDictionary.Add(tempKey, RemoteCapsRenameFolder2.Value);
										foundone = true;
										break;
									}
								}
							}
						}

						if (foundone)
							break;
					}

					if (foundone == false)
						break;
				}

				while (true)
				{
					foundone = false;
					// Remove no change keys.
					foreach (KeyValuePair<string, string> RemoteCapsRenameFolder in RemoteCapsRenameFolderSortedDictionary)
					{
						// A Key equal to its Value means the folder's own case is unchanged once
						// its parent rename is applied, so there is nothing left to move.
						if (RemoteCapsRenameFolder.Key == RemoteCapsRenameFolder.Value)
						{
							RemoteCapsRenameFolderSortedDictionary.Remove(RemoteCapsRenameFolder.Key);
							foundone = true;
							break;
						}
					}

					if (foundone == false)
						break;
				}
			}

			// Get all the local folders where the case has been changed.
			foreach (KeyValuePair<string, object> LocalUpdate in LocalUpdatesDictionary)
			{
				if (LocalUpdate.Key.EndsWith(LocalFolderDelimiter))
				{
					Dictionary<string, object> l = (Dictionary<string, object>)LocalUpdate.Value;
					if (l["UpdateAction"].ToString() == "added")
					{
						foreach (KeyValuePair<string, object> RenameFrom in LocalUpdatesDictionary)
						{
							if (LocalUpdate.Key != RenameFrom.Key)
							{
								Dictionary<string, object> r = (Dictionary<string, object>)RenameFrom.Value;
								if (r["UpdateAction"].ToString() == "deleted")
								{
									// Check if the names only differ by case.
									if (LocalUpdate.Key.ToLower() == RenameFrom.Key.ToLower())
									{
										// These folders are the different case.
										LocalCapsRenameFolderSortedDictionary.Add(RenameFrom.Key, LocalUpdate.Key);
									}
								}
							}
						}
					}
				}
			}

			// Remove any duplicates.
			if (LocalCapsRenameFolderSortedDictionary.Count > 0)
			{
				bool foundone = false;
				// This is the same rekeying as the S3 pass, applied to local paths.
				while (true)
				{
					foundone = false;
					foreach (KeyValuePair<string, string> LocalCapsRenameFolder1 in LocalCapsRenameFolderSortedDictionary)
					{
						foreach (KeyValuePair<string, string> LocalCapsRenameFolder2 in LocalCapsRenameFolderSortedDictionary)
						{
							if (LocalCapsRenameFolder1.Key != LocalCapsRenameFolder2.Key)
							{
								if (LocalCapsRenameFolder2.Key.StartsWith(LocalCapsRenameFolder1.Key))
								{
									string tempKey = LocalCapsRenameFolder1.Value + LocalCapsRenameFolder2.Key.Substring(LocalCapsRenameFolder1.Value.Length);
									if (tempKey != LocalCapsRenameFolder2.Key)
									{
										LocalCapsRenameFolderSortedDictionary.Remove(LocalCapsRenameFolder2.Key);
										LocalCapsRenameFolderSortedDictionary.Add(tempKey, LocalCapsRenameFolder2.Value);
										foundone = true;
										break;
									}
								}
							}
						}

						if (foundone)
							break;
					}

					if (foundone == false)
						break;
				}

				while (true)
				{
					foundone = false;
					// Remove no change keys.
					foreach (KeyValuePair<string, string> LocalCapsRenameFolder in LocalCapsRenameFolderSortedDictionary)
					{
						if (LocalCapsRenameFolder.Key == LocalCapsRenameFolder.Value)
						{
							LocalCapsRenameFolderSortedDictionary.Remove(LocalCapsRenameFolder.Key);
							foundone = true;
							break;
						}
					}

					if (foundone == false)
						break;
				}
			}

			foreach (KeyValuePair<string, string> RemoteCapsRenameFolder in RemoteCapsRenameFolderSortedDictionary)
			{
				String LocalKeyNameCaps = ConvertKeyNameToLocalPath(RemoteCapsRenameFolder.Key);
				// The old S3 name is converted and looked up with exact case among the local old
				// names. A hit means the same folder was case-renamed on both sides.
				if (LocalCapsRenameFolderSortedDictionary.ContainsKey(LocalKeyNameCaps))
				{
					WriteToLog("***Error, a case rename of a folder was performed locally and on S3. The conflict cannot be resolved. Try renaming the local folder and try again." +
						"   S3OldName=" + RemoteCapsRenameFolder.Key + "   S3NewName=" + RemoteCapsRenameFolder.Value + "   LocalOldName=" + LocalKeyNameCaps + "   LocalNewName=" + LocalCapsRenameFolderSortedDictionary[LocalKeyNameCaps], 1);
					ExitCode = -1;
				}
			}

			// Now check caserenames files for conflicts
			SortedDictionary<string, string> RemoteRenameList = new SortedDictionary<string, string>(StringComparer.Ordinal);
			SortedDictionary<string, string> LocalRenameList = new SortedDictionary<string, string>(StringComparer.Ordinal);

			// Get all the S3 files where the case has been changed.
			foreach (KeyValuePair<string, object> RemoteUpdate in RemoteUpdatesDictionary)
			{
				if (!RemoteUpdate.Key.EndsWith(S3FolderDelimiter))
				{
					Dictionary<string, object> r = (Dictionary<string, object>)RemoteUpdate.Value;
					if (r["UpdateAction"].ToString() == "added")
					{
						foreach (KeyValuePair<string, object> RenameFrom in RemoteUpdatesDictionary)
						{
							if (RemoteUpdate.Key != RenameFrom.Key)
							{
								Dictionary<string, object> l = (Dictionary<string, object>)RenameFrom.Value;
								if (l["UpdateAction"].ToString() == "deleted")
								{
									// Check if the names only differ by case.
									if (RemoteUpdate.Key.ToLower() == RenameFrom.Key.ToLower())
									{
										// These files are the different case.
										RemoteRenameList.Add(RenameFrom.Key, RemoteUpdate.Key);
									}
								}
							}
						}
					}
				}
			}

			// Get all the local files where the case has been changed.
			foreach (KeyValuePair<string, object> LocalUpdate in LocalUpdatesDictionary)
			{
				if (!LocalUpdate.Key.EndsWith(LocalFolderDelimiter))
				{
					Dictionary<string, object> l = (Dictionary<string, object>)LocalUpdate.Value;
					if (l["UpdateAction"].ToString() == "added")
					{
						foreach (KeyValuePair<string, object> RenameFrom in LocalUpdatesDictionary)
						{
							if (LocalUpdate.Key != RenameFrom.Key)
							{
								Dictionary<string, object> r = (Dictionary<string, object>)RenameFrom.Value;
								if (r["UpdateAction"].ToString() == "deleted")
								{
									// Check if the names only differ by case.
									if (LocalUpdate.Key.ToLower() == RenameFrom.Key.ToLower())
									{
										// These files are the different case.
										LocalRenameList.Add(RenameFrom.Key, LocalUpdate.Key);
									}
								}
							}
						}
					}
				}
			}

			foreach (KeyValuePair<string, string> RemoteRename in RemoteRenameList)
			{
				foreach (KeyValuePair<string, string> LocalRename in LocalRenameList)
				{
					// A conflict is any pair whose old names match, ignoring case, once both are
					// in S3 form.
					if (RemoteRename.Key.ToLower() == ConvertLocalPathToKeyName(LocalRename.Key).ToLower())
					{
						WriteToLog("***Error, a case rename of a file was performed locally and on S3. The conflict cannot be resolved. Try renaming the local file and try again." +
							"   S3OldName=" + RemoteRename.Key + "   S3NewName=" + RemoteRename.Value + "   LocalOldName=" + LocalRename.Key + "   LocalNewName=" + LocalRename.Value, 1);
						ExitCode = -1;
					}
				}
			}
		}
		#endregion GetCapsRenameFoldersCheckForConflicts

		#region Check Case Conflicts For Merge
		// This function goes through the final updates and looks for problem case conflicts.  It will stop the program before they become a problem.
		private static void CheckCaseConflictsForMerge
		(
			ref Dictionary<string, object> IncludedLocalDictionary,
			ref Dictionary<string, object> IncludedRemoteDictionary
		)
		{
			Dictionary<string, string> RemoteFolders = new Dictionary<string, string>();
			Dictionary<string, string> LocalFolders = new Dictionary<string, string>();

			foreach (KeyValuePair<string, object> Remote in IncludedRemoteDictionary)
			{
				if (Remote.Key.Contains(S3FolderDelimiter))
				{
					// Keeps the parent folder with its trailing delimiter, e.g. "docs/img/a.png"
					// gives "docs/img/". Keys without a delimiter sit at the root and add nothing.
					string folder = Remote.Key.Substring(0, Remote.Key.LastIndexOf(S3FolderDelimiter) + S3FolderDelimiter.Length);
					if (!RemoteFolders.ContainsKey(folder))
						RemoteFolders.Add(folder, "");
				}
			}

			foreach (KeyValuePair<string, object> Local in IncludedLocalDictionary)
			{
				string LocalKeyName = ConvertLocalPathToKeyName(Local.Key);
				if (LocalKeyName.Contains(S3FolderDelimiter))
				{
					string folder = LocalKeyName.Substring(0, LocalKeyName.LastIndexOf(S3FolderDelimiter) + S3FolderDelimiter.Length);
					if (!LocalFolders.ContainsKey(folder))
						LocalFolders.Add(folder, "");
				}
			}

			// The constructor throws ArgumentException if S3 holds two folders that differ only by
			// case.
			Dictionary<string, string> CaseDictionary = new Dictionary<string, string>(RemoteFolders, StringComparer.OrdinalIgnoreCase);

			bool HasConflicts = false;
			foreach (KeyValuePair<string, string> Local in LocalFolders)
			{
				// A folder that exists on S3 with exactly the same case is not a conflict.
				if (!RemoteFolders.ContainsKey(Local.Key))
				{
					// Only check for case problems on folders that don't exist on S3.
					if (CaseDictionary.ContainsKey(Local.Key))
					{
						// Find the S3 folder that differs only by case.
						foreach (KeyValuePair<string, string> Remote in RemoteFolders)
						{
							if (Remote.Key.ToLower() == Local.Key.ToLower())
							{
								if (Remote.Key != Local.Key)
								{
									WriteToLog("A folder exists on S3 and locally with a different case.   LocalFolder=" + Local.Key + "   S3Folder=" + Remote.Key, 1);
									HasConflicts = true;
								}
							}
						}
					}
				}
			}
			if (HasConflicts)
			{
				WriteToLog("***Error, the same folder with a different case exists on S3 and locally. A merge cannot take place. You will need to rename the problem local folder before you can continue.", 1);
				WriteToLog("Canceling sync.", 1);
				// Only ExitCode is set here, and the method returns normally.
				ExitCode = -1;
			}
		}
		#endregion Check Case Conflicts For Merge
	}
}
