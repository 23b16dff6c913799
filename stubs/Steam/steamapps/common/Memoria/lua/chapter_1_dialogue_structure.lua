-- chapter 1
dialogue = {
  { speaker = "sabine", text = "Where are we going?" },
  { speaker = "bryan", text = "To the old library." },
}
