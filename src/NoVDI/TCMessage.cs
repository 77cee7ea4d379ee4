/*
 * Wraps one broker reply as a dictionary of string fields and offers typed reads of "type" and
 * "status" that never throw.
 */
using System;
using System.Collections.Generic;

namespace NoVDI {
	public class TCMessage {
		public readonly Dictionary<string, string> Attributes;
		
		public TCMessage(string json) {
			Attributes = JSON.AsDict(json);
		}
		
		public enum MsgType {
			auth	= 1,
			unknown	= 999
		}
		
		public MsgType GetMsgType() {
			try {
				// A missing or non-numeric "type" yields unknown, but a numeric value outside the
				// enum, such as "5", is cast through unchanged.
				return (MsgType) int.Parse(Attributes["type"]);
			} catch(Exception) {
				return MsgType.unknown;
			}
		}
		
		public bool IsOK() {
			try {
				// The comparison is exact and case-sensitive, so "ok" counts as not OK.
				return Attributes["status"].Equals("OK");
			} catch(Exception) {
				return false;
			}
		}
		
		static TCMessage AuthMessage(string id) {
			return new TCMessage(JSON.connectMsg(id));
		}
	}
}
