-- chapter 5
dialogue = {
  { speaker = "sabine", text = "The bridge is gone." },
  { speaker = "bryan", text = "We will find another way." },
}
