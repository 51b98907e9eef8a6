// The dialogue is held per client conversation; see DrawingChatTranscript and DrawingChatSessions.
